/*
 * Places a 3D cursor at the pressed point and links it to other viewers. A press or drag inside
 * the same tile maps the pointer to original image pixels and then to patient coordinates, and
 * adds a cursor graph there. CheckTiles takes that patient point and, in every other tile that has
 * a series, scrolls to the image in the same frame of reference whose plane lies nearest the point
 * and draws a cursor on it; cursors left in other tiles are removed. On release, Cancel removes
 * every cursor graph in all workspaces, but only if the press placed one.
 */
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
	public class Cursor3DTool : InputTool
	{
		public Cursor3DTool()
		{
		}
		/// <summary>
		/// Returns true only when the pointer is still over the tile control it was pressed in,
		/// IsValidDraw holds, and the image is a DICOM source with a non-empty frame of reference
		/// UID and position data; otherwise nothing is drawn and it returns false.
		/// </summary>
		private bool DrawCursor(Point point)
		{
			if (_sameTileControl && IsValidDraw)
			{
				if (_tileItem.Image.ImageSource is ViewerDicomSource dicom)
				{
					var frameOfRef = dicom.Info.FrameOfReferenceUid;
					var info = dicom.Dicom3DInfo;
					if (!string.IsNullOrEmpty(frameOfRef) && info.HasPositions)
					{
						// The screen point is first mapped back through the tile's transformation
						// to image pixels, and only then to patient space.
						var orgPoint = _tileItem.Image.Transformation.OriginalPoint(point);
						var patientPoint = info.ImageToPatient(orgPoint);
						_tileItem.AddGraph(new Cursor3DGraphTool(patientPoint, false, _tileItem.Image.ImageSource as ViewerDicomSource), true);
						_tileItem.Draw(TileHostLayer.ImageGraph);
						AppManager.Instance.ToolbarViewModel.CheckTileGraph(_tileItem);
						return true;
					}
				}
			}
			return false;
		}
		public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
		{
			base.MouseButtonDown(tileItem, mouseArgs);
			// IsActive keeps the result of the press, so the mouse cursor is hidden and Cancel
			// clears graphs only when a cursor was actually placed; tracking does not change it.
			IsActive = DrawCursor(mouseArgs.GetPosition(tileItem));
			if (IsActive)
			{
				_tileItem.Cursor = Cursors.None;
			}
		}
		public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
		{
			base.MouseTrack(tileItem, mouseArgs);
			DrawCursor(mouseArgs.GetPosition(tileItem));
		}
		public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
		{
			Cancel();
			base.MouseButtonUp(tileItem, mouseArgs);
		}
		public override void Cancel()
		{
			// Visits every item of every tile in every workspace, skips items with no graph list,
			// and redraws only the items that lost a cursor.
			if (IsActive)
			{
				foreach (var wnd in AppManager.Instance.Workspaces)
				{
					foreach (var tileWnd in wnd.TileScreen.Items)
					{
						foreach (var tItem in tileWnd.Items)
						{
							if (tItem.GraphTools != null && tItem.GraphTools.RemoveAll(t => t is Cursor3DGraphTool) > 0)
							{
								tItem.Draw(TileHostLayer.ImageGraph);
							}
						}
					}
				}
			}
			base.Cancel();
		}
		public void CheckTiles(TileItem baseTile)
		{
			// Uses the first cursor graph on the base tile; without a DICOM image or a cursor the
			// method returns before touching any tile.
			var cursor = baseTile.Image != null && baseTile.Image.ImageSource is ViewerDicomSource && baseTile.GraphTools != null ? baseTile.GraphTools.FirstOrDefault(t => t is Cursor3DGraphTool) as Cursor3DGraphTool : null;
			if (cursor == null)
			{
				return;
			}
			var allTiles = new System.Collections.Generic.List<TileItem>();
			{
				var dicom = baseTile.Image.ImageSource as ViewerDicomSource;
				// Threshold is the larger of slice thickness and spacing, e.g. thickness 1.0 and
				// spacing 1.5 give 1.5.
				var thick = System.Math.Max(dicom.Dicom3DInfo.SliceThickness, dicom.Dicom3DInfo.SliceSpacing);
				var frameOfRef = dicom.Info.FrameOfReferenceUid;
				foreach (var wnd in AppManager.Instance.Workspaces)
				{
					foreach (var tile in wnd.TileScreen.Items)
					{
						if (tile.Series != null && tile != baseTile.TileControl)
						{
							var minDist = float.MaxValue;
							var i = 0;
							// i counts every image in the tile, matching or not, so idx is an
							// absolute index into tile.Images; it stays -1 when no image shares
							// the frame of reference and has positions.
							var idx = -1;
							foreach (var image in tile.Images)
							{
								if (image.ImageSource is ViewerDicomSource source && source.Info.FrameOfReferenceUid == frameOfRef)
								{
									if (source.Dicom3DInfo.HasPositions)
									{
										// Offset of the point from the image origin, projected on
										// the plane normal and taken as absolute, e.g. offset
										// (0,0,7) with normal (0,0,1) gives 7.
										var dist = System.Math.Abs(Vector3.Dot(cursor.PatientPoint - source.Dicom3DInfo.IPP, source.Dicom3DInfo.NrmIOP));
										// Strict comparison keeps the first of equally near
										// images.
										if (dist < minDist)
										{
											minDist = dist;
											idx = i;
										}
									}
								}
								++i;
							}
							if (idx >= 0)
							{
								// Shifting by the difference makes image idx the first one shown;
								// the item showing it is then looked up, and First throws if no
								// item shows that index.
								tile.ShiftStartIndex(idx - tile.StartImageIndex);
								var item = tile.Items.First(t => t.Image.ImageIndex == idx);
								allTiles.Add(item);
								if (item.GraphTools != null)
								{
									// Clears any earlier cursor so the item holds only one.
									item.GraphTools.RemoveAll(t => t is Cursor3DGraphTool);
								}
								// The flag is true when even the nearest plane is farther than the
								// threshold, e.g. distance 2.0 against 1.5.
								item.AddGraph(new Cursor3DGraphTool(cursor.PatientPoint, (minDist > thick), item.Image.ImageSource as ViewerDicomSource), false);
								item.Draw(TileHostLayer.ImageGraph);
							}
						}
					}
				}
			}
			// Second pass removes cursors from items in other tiles that did not get a new one in
			// the first pass, such as tiles in another frame of reference; the base tile's own
			// control is skipped, so its cursor stays.
			foreach (var wnd in AppManager.Instance.Workspaces)
			{
				foreach (var tile in wnd.TileScreen.Items)
				{
					if (tile != baseTile.TileControl)
					{
						foreach (var item in tile.Items)
						{
							if (!allTiles.Contains(item) && item.GraphTools != null)
							{
								if (item.GraphTools.RemoveAll(t => t is Cursor3DGraphTool) > 0)
								{
									item.Draw(TileHostLayer.ImageGraph);
								}
							}
						}
					}
				}
			}
		}
	}
}
