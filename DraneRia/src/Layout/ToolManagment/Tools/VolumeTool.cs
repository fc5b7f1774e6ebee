/*
 * Runs a two-stage volume measurement. A press creates a VolumeGraphTool at the mapped image point
 * and adds it to the image source's graph tools, and moves over the same tile feed it points. The
 * first valid release only sets HaveLine, keeping the same graph tool active, and the second valid
 * release finishes it. Any release where the graph tool reports itself invalid cancels it and
 * removes it. Activate turns the annotation toggle on when measurements are shown as annotations.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.ImageSource;
using DraneRia.ImageSource.Graph;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class VolumeTool : InputTool
    {
        VolumeGraphTool _volume;
        bool _mainLineExists;
        bool _curveExists;
        public VolumeTool()
        {
            // The cross cursor is loaded from an application resource and is used both while idle
            // and while the button is down.
            DefCursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
            DownCursor = DefCursor;
        }

        public override void MouseButtonDown(IInputInformation inputInformation)
        {
            base.MouseButtonDown(inputInformation);
            if (!IsValidDraw)
                return;

            // After the first release _volume is still set, so the second press adds no new graph
            // tool and continues the same one.
            if (_volume == null)
            {
                _volume = new VolumeGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation));
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_volume);
                Handled = true;
                _tileItem.Cursor = DefCursor;
            }
        }

        public override void MouseTrack(IInputInformation inputInformation)
        {
            base.MouseTrack(inputInformation);

            if (!_sameTileControl || !IsValidDraw)
                return;

            if (_volume == null)
                return;

            if (_volume != null)
            {
                _volume.AddPoint(_tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(IInputInformation inputInformation)
        {
            if (_tileItem == null || _tileItem.Image == null || _volume == null)
                return;

            if (!_volume.IsValid)
            {
                Cancel();
                return;
            }

            // Example: press, drag, release sets HaveLine; press, drag, release again reaches
            // Finish. Until then _volume and Handled stay set, so Cancel can still remove it.
            if (_volume.HaveLine)
            {
                _volume.Finish();
                _volume = null;
                AppManager.Instance.AnnotationsVisibleUpdate(false);
                _tileItem.Cursor = null;
                Handled = false;
            }
            else
            {
                _volume.HaveLine = true;
            }

            // Runs after both the first and the second release, but not after an invalid release,
            // which returns through Cancel.
            base.MouseButtonUp(inputInformation);
        }

        public override void Cancel()
        {
            if (Handled)
            {
                if (_volume != null)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_volume);
                    _volume = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }
                Handled = false;
                _tileItem.Cursor = null;
            }
            base.Cancel();
        }

        /// <summary>
        /// When measurements are shown as annotations, this checks the toolbar's annotation toggle
        /// so that results are visible.
        /// </summary>
        public override void Activate()
        {
            if (GraphTool.MeasurementAsAnnotation)
            {
                AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            }
        }
    }
}
