namespace DraneRia.Layout
{
    /// <summary>
    /// Moves the images of a tile control by one image (wheel, arrow keys, stack drag) or to the
    /// first or last one. The control's position change then syncs chained tiles.
    /// </summary>
    public static class Scroller
    {
        public static bool Scroll(TileControl control, ScrollDirection direction)
        {
            if (control == null || control.Series == null)
            {
                return false;
            }
            switch (direction)
            {
            case ScrollDirection.Next:
                return control.ShiftStartIndex(1, false);
            case ScrollDirection.Prev:
                return control.ShiftStartIndex(-1, false);
            case ScrollDirection.Begin:
                return control.ShiftStartIndex(-control.StartImageIndex, false);
            case ScrollDirection.End:
                return control.ShiftStartIndex(control.Images.Count - control.Items.Count - control.StartImageIndex, false);
            }
            return false;
        }
    }
}
