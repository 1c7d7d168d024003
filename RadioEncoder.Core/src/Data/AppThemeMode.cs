/*
 * Lists the theme choices: follow the system, light or dark.
 */
namespace RadioEncoder.Core.Data;

public enum AppThemeMode
{
    System,
    Light,
    Dark,
}
