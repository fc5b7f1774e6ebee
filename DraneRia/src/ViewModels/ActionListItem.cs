namespace DraneRia.ViewModels
{
    /// <summary>
    /// A menu entry built from data (a draft document, a staff member, a reading team): the text
    /// shown and the object it stands for.
    /// </summary>
    public class ActionListItem
    {
        public ActionListItem(string name, object data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; private set; }
        public object Data { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
