// One line of a page: a value row steps through Names, an action row (Names null) runs its Action.
internal class Row {
    public string Label, Info;
    public string[] Names;
    public int Index, Default;
    public string Action;
}
