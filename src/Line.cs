namespace FENDANIX;

/// <summary>
/// One row of a check: State is "ok", "warn", "fail" or "dot" (as Ui.Row draws it). Kept at
/// namespace level, apart from WPF's Line shape.
/// </summary>
public class Line
{
    public string State, Text, Note;

    public Line(string state, string text, string note)
    {
        State = state; Text = text; Note = note;
    }
}
