namespace DraneRia.Layout.ToolManagment.Tools
{
  using System.Windows;
  using System.Windows.Input;

  using Images;
  using Controls;

  public class DopplerDecelerationTool : BaseDopplerTool
  {
    private DopplerDecelerationGraphTool _ruler;

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;
      if (_ruler == null)
      {
        var pos = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
        var dicomRegion = GetDopplerRegion(pos);
        if (dicomRegion == null)
          return;
        _ruler = new DopplerDecelerationGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, dicomRegion, pos);
#if !Viewer
        _ruler.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
#endif
        (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
        Handled = true;
        _tileItem.Cursor = DefCursor;
        _tileItem.Draw(TileHostLayer.Tools);
      }
    }
    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidDraw)
        return;
      if (_ruler != null)
      {
        _ruler.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
      }
    }
    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      if (_tileItem == null || _tileItem.Image == null || _ruler == null)
        return;
      if (!_ruler.IsValid)
      {
        Cancel();
        return;
      }
      _ruler.Finish();
      _ruler = null;
        AppManager.Instance.AnnotationsVisibleUpdate();
        _tileItem.Cursor = null;
      Handled = false;
      base.MouseButtonUp(tileItem, mouseArgs);
    }
    public override void Cancel()
    {
      if (Handled)
      {
        if (_ruler != null)
        {
          (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_ruler);
          _ruler = null;
          _tileItem.Draw(TileHostLayer.Tools);
        }
        Handled = false;
        _tileItem.Cursor = null;
      }
      base.Cancel();
    }
  }
}
