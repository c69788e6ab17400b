/*
 * Holds one expected input: its name, its default text, its comment, and whether ValidateInputs
 * must find it.
 */
namespace App;

public sealed class InputSpec
{
    public string Name;
    public string Default;
    public string Comment;
    public bool Required;

    public InputSpec(string name, string defaultValue, string comment, bool required)
    {
        Name = name;
        Default = defaultValue;
        Comment = comment;
        Required = required;
    }
}
