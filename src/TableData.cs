namespace CareDesk;

/// <summary>
/// A table for the toolbox and the finders. PathColumn is the column that holds the folder when each
/// row is a file (column 0 being its name), or -1 when the rows are not files.
/// </summary>
public class TableData
{
    public string Title = "";
    public string[] Columns = Array.Empty<string>();
    public List<string[]> Rows = new();
    public string Note = "";
    public int PathColumn = -1;
}
