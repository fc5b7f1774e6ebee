using System.Windows;
using System.Windows.Controls;
using BlinkViewer.Layout.ToolManagment.Tools;
using DraneRia.DataAccess;
using DraneRia.Layout.Controls;
using DraneRia.Layout.ToolManagment;


namespace DraneRia.Layout.Elements
{
    /// <summary>
    ///     Horizontal align for TileTextInfo values.
    /// </summary>
    public enum TileTextInfoValueAlign
    {

        /// <summary>
        ///     Left horizontal align for TileTextInfo values.
        /// </summary>
        Left,

        /// <summary>
        ///     Right horizontal align for TileTextInfo values.
        /// </summary>
        Right
    }
}
