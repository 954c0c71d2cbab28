/*
 * Names the two phases, Pre and Post, that an automation step can be in.
 */
namespace JalbeTra.LabelEngine.App.Automation;

public enum AutomationStepPhase
{
    Pre,
    Post
}
