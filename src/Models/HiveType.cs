/*
 * Selects the registry hive: machine-wide or current user.
 */
namespace PolicyEditor.Models;

public enum HiveType
{
    LocalMachine,
    CurrentUser
}
