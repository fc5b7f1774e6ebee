/*
 * Composite tool that holds child tools and forwards drawing, hover, selection, moves and DICOM
 * output to each of them in insertion order. Adding a child makes the group its Parent, so the
 * child's loaded flag is read from and written through the group. The group is created finished,
 * as a custom annotation.
 */
using Microsoft.Win32;
using NLog;
using LogManager = NLog.LogManager;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;
using System.Windows.Documents;
using System.Windows.Media.Effects;

namespace DraneRia.Images
{
	public class GroupGraphTool : GraphTool
	{
		private List<GraphTool> _elements;
		private string _name;

		public GroupGraphTool(ViewerDicomSource image, string name)
			: base(image, AnnotationGroup.Custom, ToolType.Annotations, ToolElementKind.None, true)
		{
			_name = name;
			_elements = new List<GraphTool>();
		}

		public override string Name
		{
			get
			{
				return _name;
			}
		}

		public void AddElement(GraphTool element)
		{
			_elements.Add(element);
			element.Parent = this;
		}

		public override bool IsValid
		{
			get
			{
				return _elements.Any();
			}
		}

		public override GraphTool GetSelection()
		{
			GraphTool result = null;
			// Any stops at the first child whose GetSelection is non-null, and the lambda leaves
			// that child's result in result.
			if(_elements.Any(item => (result = item.GetSelection()) != null))
			{
				return result;
			}

			return null;
		}
		public override bool ResetSelection()
		{
			// The or-assignment visits every child so all selections are cleared, and reports
			// whether any had one.
			bool ret = false;
			foreach(var element in _elements)
			{
				ret |= element.ResetSelection();
			}

			return ret;
		}
		public override void MoveSelection(Vector shift)
		{
			foreach(var element in _elements)
			{
				element.MoveSelection(shift);
			}
		}
		public override bool Hover(Transform transformation, Point mousePoint)
		{
			// Stops at the first child that reports a hover; later children are not asked.
			foreach(var element in _elements)
			{
				if(element.Hover(transformation, mousePoint))
				{
					return true;
				}
			}

			return false;
		}
		public override void Draw(DrawingContext context, Transform transformation)
		{
			foreach(var element in _elements)
			{
				element.Draw(context, transformation);
			}
		}
		public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
		{
			foreach(var element in _elements)
			{
				element.TransferDicomObjects(container, groupId);
			}
		}
	}
}
