/*
 * Lists the three outcomes a checklist item can report.
 */
namespace RadioEncoder.Core.Data;

public enum ChecklistStatus
{
    Ok,
    Warn,
    Fail,
}
