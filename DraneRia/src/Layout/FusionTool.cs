/*
 * Drives image fusion on DICOM tiles and finds the PET slice that serves as a fusion mask.
 * Activate turns fusion on for the selected item, keeping its current LUT, weight and maximum or
 * using the toolbar default LUT with 50 and 2500. Dragging changes weight horizontally and maximum
 * vertically, starting from the values captured at press. Apply sends the values to every image of
 * the tile control, redraws items and the fusion panel, and refreshes a volume ROI if one is
 * present. GetFusionMask searches the encounter's images for a 16-bit PET slice that is parallel
 * to the given image and near its plane, and falls back to the PET's MPR series for MPR images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
	public class FusionTool : InputTool
	{
		public FusionTool()
		{
            _cursor = new Cursor(System.Windows.Application.GetResourceStream(new Uri("Themes/cr_fusion.cur", UriKind.Relative)).Stream);
			ContinuePlaying = true;
		}
		public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
		{
			base.MouseButtonDown(tileItem, mouseArgs);
			_tileItem.Cursor = _cursor;
			if (_tileItem.Image != null)
			{
				// The drag baseline is the image's current fusion, or 50 and 2500 when fusion is
				// off.
				if (_tileItem.Image.Fusion != FusionLut.None)
				{
					_startWeight = _tileItem.Image.FusionWeight;
					_startMax = _tileItem.Image.MaxPixelPercent;
				}
				else
				{
					_startWeight = InitWeight;
					_startMax = InitMax;
				}
			}
		}
		public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
		{
			Cancel();
			base.MouseButtonUp(tileItem, mouseArgs);
		}
		/// <summary>
		/// Only DICOM-backed images get SetFusion; null or other images return false.
		/// </summary>
		private bool ApplyImage(TileImage image, FusionLut fusion, byte weight, short maxPixelPercent)
		{
			if (image != null)
			{
				if (image.ImageSource is ViewerDicomSource)
				{
					return image.SetFusion(fusion, weight, maxPixelPercent);
				}
			}
			return false;
		}
		public bool Apply(TileItem tileItem, FusionLut lut, byte weight, short max)
		{
			bool applied = false;
			if (tileItem.Image != null)
			{
				foreach (var image in tileItem.TileControl.Images)
				{
					// The |= visits every image even after one succeeds; applied is true if any
					// image changed.
					applied |= ApplyImage(image, lut, weight, max);
				}
				if (applied)
				{
					foreach (var item in tileItem.TileControl.Items)
					{
						item.Draw(TileHostLayer.Image | TileHostLayer.Overlay);
					}
					tileItem.TileControl.FusionPanel.Init(lut, weight, max);
				}
			}
			if (applied)
			{
				// When the item carries a volume ROI graph, the ROI tool rechecks its tiles.
				if ((tileItem.GraphTools != null ? tileItem.GraphTools.FirstOrDefault(t => t is VolumeROIGraphTool) as VolumeROIGraphTool : null) != null)
				{
					(AppManager.Instance.ToolManager.VolumeROITool.Tool as VolumeROITool).CheckTiles(tileItem, true);
				}
			}
			return applied;
		}
		public override bool Activate()
		{
			var image = AppManager.Instance.SelectedItem.Image;
			if (image == null)
			{
				return false;
			}
			// Activation fails when the selected item has no image or the image is not DICOM.
			if (image.ImageSource is ViewerDicomSource == false)
			{
				return false;
			}
			FusionLut fusion = AppManager.Instance.ToolbarViewModel.DefaultFusionLut;
			byte weight = InitWeight;
			short max = InitMax;
			if (image.Fusion != FusionLut.None)
			{
				fusion = image.Fusion;
				weight = image.FusionWeight;
				max = image.MaxPixelPercent;
			}
			return Apply(AppManager.Instance.SelectedItem, fusion, weight, max);
		}
		public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
		{
			base.MouseTrack(tileItem, mouseArgs);
			if (!_sameTileControl || !IsValidTool)
			{
				return;
			}
			Point end = mouseArgs.GetPosition(tileItem);
			// One weight step per 10 pixels, e.g. start 50 and 120 px to the right give 62;
			// clamping to 0..100 comes before the byte cast.
			int weight = (int)(_startWeight + (end.X - _startPoint.X) / 10);
			if (weight < 0)
			{
				weight = 0;
			}
			else if (weight > 100)
			{
				weight = 100;
			}
			// Five units per pixel, with downward movement lowering the value, e.g. start 2500 and
			// 40 px down give 2300; clamped to 1..10000 so it fits a short.
			int max = (int)(_startMax - (end.Y - _startPoint.Y) * 5);
			if (max < 1)
			{
				max = 1;
			}
			else if (max > 10000)
			{
				max = 10000;
			}
			FusionLut lut = this._tileItem.Image.Fusion;
			if (lut == FusionLut.None)
			{
				lut = AppManager.Instance.ToolbarViewModel.DefaultFusionLut;
			}
			Apply(_tileItem, lut, (byte)weight, (short)max);
		}
		/// <summary>
		/// Returns the candidate whose plane normal matches the given image's normal within 0.001
		/// per component and whose position is nearest, provided it is closer than 3. With dirOnly
		/// set, the frame, study, PT and 16-bit checks are skipped.
		/// </summary>
		private static ViewerDicomSource GetSlice(IEnumerable<ImageElement> images, ViewerDicomSource dicom, bool dirOnly)
		{
			ViewerDicomSource sliceParent = null;
			var zDist = 3f;
			foreach (var img in images)
			{
				if (img.ImageSource is ViewerDicomSource src)
				{
					if (dirOnly ||
						(src.Info.FrameOfReferenceUid == dicom.Info.FrameOfReferenceUid &&
						src.Info.StudyInstanceUid == dicom.Info.StudyInstanceUid &&
						"PT".Equals(src.Info.Modality, StringComparison.CurrentCultureIgnoreCase) &&
						src.Info.PixelBitsAllocated == 16))
					{
						if (src.Dicom3DInfo.HasPositions &&
							Math.Abs(dicom.Dicom3DInfo.NrmIOP.X - src.Dicom3DInfo.NrmIOP.X) < 0.001 &&
							Math.Abs(dicom.Dicom3DInfo.NrmIOP.Y - src.Dicom3DInfo.NrmIOP.Y) < 0.001 &&
							Math.Abs(dicom.Dicom3DInfo.NrmIOP.Z - src.Dicom3DInfo.NrmIOP.Z) < 0.001)
						{
							// Component-wise product of the position difference and the normal,
							// e.g. difference (5,2,1.5) and normal (0,0,1) give length 1.5.
							var vect = (src.Dicom3DInfo.IPP - dicom.Dicom3DInfo.IPP) * dicom.Dicom3DInfo.NrmIOP;
							var dist = vect.Length();
							if (zDist > dist)
							{
								zDist = dist;
								sliceParent = src;
							}
						}
					}
				}
			}
			return sliceParent;
		}
		/// <summary>
		/// Takes the first PET image matching frame, study, 16 bits and positions, gets its MPR
		/// series of the same kind, and searches it with dirOnly, so only orientation and distance
		/// filter those slices.
		/// </summary>
		private static ViewerDicomSource GetFusionMaskMPR(ViewerDicomMPR dicom, ImageElement[] images)
		{
			var pet = images.FirstOrDefault(t =>
			{
				var src = t.ImageSource as ViewerDicomSource;
				return src != null &&
					src.Info.FrameOfReferenceUid == dicom.Info.FrameOfReferenceUid &&
					src.Info.StudyInstanceUid == dicom.Info.StudyInstanceUid &&
					src.Info.Modality.Equals("PT", StringComparison.CurrentCultureIgnoreCase) &&
					src.Info.PixelBitsAllocated == 16 &&
					src.Dicom3DInfo.HasPositions;
			});
			if (pet != null)
			{
				var series = MPRTool.GetMPRSeries(pet.ImageSource as ViewerDicomSource, dicom.Kind, false);
				if (series != null)
				{
					return GetSlice(series.Images, dicom, true);
				}
			}
			return null;
		}
		/// <summary>
		/// Returns null without position data; otherwise searches every image of every document in
		/// the encounter, and uses the MPR route only when the image is an MPR.
		/// </summary>
		public static ViewerDicomSource GetFusionMask(ViewerDicomSource dicom)
		{
			ViewerDicomSource mask = null;
			if (dicom.Dicom3DInfo.HasPositions)
			{
				var allImages = dicom.ParentSeries.SeriesModel.Encounter.Documents.SelectMany(t => t.Images).ToArray();
				mask = GetSlice(allImages, dicom, false);
				if (mask == null && dicom is ViewerDicomMPR)
				{
					mask = GetFusionMaskMPR(dicom as ViewerDicomMPR, allImages);
				}
			}
			return mask;
		}
		private readonly Cursor _cursor;
		private const int InitWeight = 50;
		private const int InitMax = 2500;
		/// <summary>
		/// Values captured at press; drag offsets are added to these.
		/// </summary>
		private byte _startWeight;
		private short _startMax;
	}
}
