namespace DraneRia.Layout.ToolManagment.Tools
{
  using System.Windows;
  using System.Windows.Input;

  using Images;
  using Controls;

  public class PathLengthTool : InputTool
  {
    private PathLengthGraphTool _ruler;

    public PathLengthTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_ruler.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;
      if (_tileItem == null || _tileItem.Image == null)
        return;
      if (_ruler == null)
      {
        _ruler = new PathLengthGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
#if !Viewer
        _ruler.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
#endif
        (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
        Handled = true;
        _tileItem.Cursor = DefCursor;
      }
    }
    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidDraw)
        return;
      if (_ruler != null)
      {
        if (_ruler.AddPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem))))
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
    public override bool Activate()
    {
      if (GraphTool.MeasurementAsAnnotation)
        AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
