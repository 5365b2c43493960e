// One tab of the launcher: its name, the line shown while the tab strip has focus, and its rows.
internal class Page {
    public string Name, Info;
    public Row[] Rows;
}
