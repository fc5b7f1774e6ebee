using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.Layout;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    /// <summary>
    /// Peer review of the current encounter: one tab per reviewed procedure with its score and
    /// comment; Save sends the changed reviews the user may edit. Closing only hides the window.
    /// </summary>
    public partial class PeerReviewWindow
    {
        public PeerReviewWindow()
        {
            Scores = Enum.GetValues(typeof(PeerScore)).Cast<PeerScore>().ToArray();
            InitializeComponent();
        }

        public PeerScore[] Scores { get; private set; }

        private IEnumerable<PeerItemEditModel> Items
        {
            get { return PeerTabControl.ItemsSource as IEnumerable<PeerItemEditModel> ?? Enumerable.Empty<PeerItemEditModel>(); }
        }

        /// <summary>
        /// Shows the reviews; the tab of procedureId (the peer row the encounter was opened from) is
        /// selected.
        /// </summary>
        public void Init(RadiologyPeerItemModel[] peers, int procedureId)
        {
            var items = peers.Select(t => new PeerItemEditModel(t)).ToList();
            PeerTabControl.ItemsSource = items;
            PeerTabControl.SelectedItem = items.FirstOrDefault(t => t.Data.PeerData.ProcedureId == procedureId) ?? items.FirstOrDefault();
            progressSave.IsActive = false;
        }

        private PeerItemEditModel[] GetChanged()
        {
            return Items.Where(t => !t.Data.ReadOnly && (t.Score != t.Data.Score || t.Payload != t.Data.Payload)).ToArray();
        }

        /// <summary>
        /// True when no edit would be lost, or the user agrees to discard the edits.
        /// </summary>
        public bool CheckSave()
        {
            if (!IsVisible || GetChanged().Length == 0)
                return true;
            return MessageDialogs.Show(this, "The peer review is not saved.\nDo you want to discard it?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Hides the window. clear: the reviews are dropped, so the next ShowPeerWindow fills it
        /// again; activate: the last workspace gets the focus back.
        /// </summary>
        public void Discard(bool clear, bool activate)
        {
            if (clear)
                PeerTabControl.ItemsSource = null;
            if (activate && IsVisible)
                Utils.Win32.SetForegroundWindow(AppManager.Instance.LastActiveWorkspace.Handle);
            Hide();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            var changed = GetChanged();
            if (changed.Length == 0)
            {
                Discard(false, true);
                return;
            }
            if (progressSave.IsActive)
                return;
            progressSave.IsActive = true;
            var peers = changed.Select(t => new PeerListItem
            {
                ProcedureId = t.Data.PeerData.ProcedureId,
                Status = t.Data.PeerData.Status,
                ReviewerId = t.Data.PeerData.ReviewerId,
                RevieweeId = t.Data.PeerData.RevieweeId,
                Payload = t.Payload,
                Score = t.Score
            }).ToArray();
            StudyProviderAsync.Run(() => StudyProviderAsync.DataAccess.SetPeerScore(peers), (result, error) =>
            {
                progressSave.IsActive = false;
                if (error != null || result == null)
                {
                    MessageDialogs.Show(this, "Operation Error:\n" + error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                foreach (var item in result)
                {
                    var edit = changed.FirstOrDefault(t => t.Data.PeerData.ProcedureId == item.ProcedureId);
                    if (edit != null)
                        edit.Data.Update(item.Status, item.ReviewerId, item.ReviewerStr, item.RevieweeId, item.RevieweeStr, item.Payload, item.Score, item.ScoreDate);
                }
                Discard(true, true);
            });
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            if (CheckSave())
                Discard(true, true);
        }

        private void ZalvovelWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!AppManager.Instance.IsShutdowning)
            {
                e.Cancel = true;
                if (CheckSave())
                    Discard(true, true);
            }
        }

        private void ZalvovelWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
                WorkareaConfigManager.SaveWindowPlacement(this, "PeerWindow");
        }
    }
}
