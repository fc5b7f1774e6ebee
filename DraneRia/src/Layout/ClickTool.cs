namespace DraneRia.Layout
{
    /// <summary>
    /// Base of the tools that act once on a tile when their button, menu item or shortcut is used.
    /// </summary>
    public abstract class ClickTool
    {
        public abstract void Apply(TileItem tileItem);

        public abstract ShortCutOperation Operation { get; }
    }
}
