/*
 * A QA review window lets the user pick a technician, score the study from zero to five stars with
 * the mouse, and add feedback, then either saves the score or rejects the study. The constructor
 * fills the technician list and builds five star paths in RatingPanel. The mouse handlers turn the
 * pointer's X position into a star count: moving previews it and clicking commits it to _rating.
 * On save, _rating, the feedback text and the reject box decide whether the current encounter is
 * finished as closed or the rating is stored on the selected procedures.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Zalvovel.Theme.Controls;
using DraneRia.DataAccess;
using DraneRia.Layout;
using FinishState = DraneRia.Layout.FinishState;
using DraneRia.Utils;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
  /// <summary>
  /// Interaction logic for QualityReview.xaml
  /// </summary>
  public partial class QualityReview : ZalvovelWindow
  {
    private Path[] _stars;
    private Style _styleEmptyStar;
    private Style _styleFullStar;
    private Brush _brushWhite;
    private Brush _brushGreen;
    private ReviewScore _rating;
    public string Unit { get; private set; }
    public double Value { get; private set; }

    public QualityReview()
    {
      InitializeComponent();
      _stars              = new Path[5];
      _styleEmptyStar     = (Style)TryFindResource("PathStarEmptyStyle");
      _styleFullStar      = (Style)TryFindResource("PathStarFullStyle");
      _brushWhite         = (Brush)TryFindResource("Text.Foreground");
      _brushGreen         = (Brush)TryFindResource("HighlightBackground");

      // Index 0 is "Unassigned", index 1 a null separator, and the encounter's technicians start
      // at index 2. If exactly one technician is found, it is preselected at index 2; with two or
      // more, the selection falls back to index 0.
      var items = new System.Collections.Generic.List<SelectedItem>();
      items.Add(new SelectedItem(-1, "Unassigned"));
      var selectedDefault = 0;
      var current = AppManager.Instance.MainViewerModel.Current;
      if (current != null)
      {
        var selectedStaff = current.Encounter.Procedures.Select(t => t.Data.Technician1).Union(current.Encounter.Procedures.Select(t => t.Data.Technician2)).Distinct().Where(t => t != null).ToArray();
        if (selectedStaff.Length != 0)
        {
          items.Add(null);
          var idx = 0;
          foreach (var item in selectedStaff.Select(item => new SelectedItem(item.Id, item.FullName)))
          {
            items.Add(item);
            selectedDefault = idx + 2;
            idx++;
          }
          if (idx > 1)
            selectedDefault = 0;
        }
      }
      // The full technician list follows after another null entry, so a technician from the
      // encounter can appear twice.
      if (StudyProviderAsync.DataAccess.Technicians.Any())
      {
        items.Add(null);
        items.AddRange(StudyProviderAsync.DataAccess.Technicians.Select(t => new SelectedItem(t.Id, t.FullName)));
      }
      Technologist.ItemsSource    = items;
      Technologist.SelectedIndex  = selectedDefault;
      for (var i = 0; i < 5; i++)
      {
        _stars[i] = new Path
        {
          Style = _styleEmptyStar,
          StrokeThickness = 1,
          Tag = i + 1
        };
        RatingPanel.Children.Add(_stars[i]);
      }
    }

    private void ButtonSaveClick(object sender, RoutedEventArgs e)
    {
      string feedback = Feedback.Text.Trim();
      bool reject = RejectProcedures.IsChecked.Value;
      // Saving needs at least one of these: a rejection, feedback text or a star rating.
      if (!reject && string.IsNullOrEmpty(feedback) && _rating == ReviewScore.None)
      {
        ErrorPanel.Visibility = Visibility.Visible;
        ErrorText.Text = "Please provide feedback or reject the study.";
        return;
      }
      ErrorPanel.Visibility = Visibility.Collapsed;
      var ids = AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.Where(t => t.IsSelected).Select(t => t.Data.Id).ToArray();
      // With no procedures selected, the window closes without saving anything.
      if (!ids.Any())
      {
        Close();
        return;
      }
      QualityReviewData review = null;
      // A review object is built whenever there is a rating or no rejection. Its feedback is then
      // cleared from the local variable, so a rejection passes the text only once, either inside
      // the review or as the separate argument when the review is null.
      if (_rating != ReviewScore.None || !reject)
      {
        review = new QualityReviewData
        {
          TechnicianId = Technologist.SelectedItem != null && (Technologist.SelectedItem as SelectedItem).Id > 0 ? (int?)(Technologist.SelectedItem as SelectedItem).Id : null,
          Score           = _rating,
          Feedback        = feedback
        };
        feedback = null;
      }
      if (reject)
      {
        if (AppManager.Instance.FinishCurrentEncounter(FinishState.Closed, true, review, feedback))
        {
          Close();
          return;
        }
      }
      else if (StudyProviderAsync.SetQualityRating(ids, review))
      {
        Close();
        MessageDialogs.Show((Application.Current as App).ActiveWindow, "Thank you for QA Review.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      // Reached when either the rejection or the rating save reports failure.
      MessageDialogs.Show((Application.Current as App).ActiveWindow, "Can`t save QA Review.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
    }

    private void RatingMouseMove(object sender, MouseEventArgs e)
    {
      var p = e.GetPosition(RatingPanel);
      // The pointer's X position sets the star count: with stars 20 wide, X = 45 gives (44 / 20) =
      // 2.2, which truncates to 2, plus 1 gives 3 stars.
      int value = (int)((p.X - 1) / _stars[0].ActualWidth) + 1;
      RatingDescription.Text = InternalUtils.GetDescription((ReviewScore)value);
      for (var i = 0; i < 5; i++)
        _stars[i].Stroke = i <= value - 1 ? _brushGreen : null;
    }

    private void RatingMouseLeave(object sender, MouseEventArgs e)
    {
      // Clears the hover outline and shows the description of the committed rating again.
      for (int i = 0; i < 5; i++)
        _stars[i].Stroke = null;
      RatingDescription.Text = InternalUtils.GetDescription(_rating);
    }

    private void RatingMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        var p = e.GetPosition(RatingPanel);
        int value = (int)((p.X - 1) / _stars[0].ActualWidth) + 1;
        // Clicking the star that matches the current rating lowers it by one, for example from 3
        // to 2, so repeated clicks on the first star bring it down to 0.
        if (value > 0 && (int)_rating == value)
          value--;
        _rating = (ReviewScore)value;
        RatingDescription.Text = InternalUtils.GetDescription(_rating);
        for (var i = 0; i < 5; i++)
        {
          if (i < value)
          {
            _stars[i].Style = _styleFullStar;
            _stars[i].Fill = _brushGreen;
          }
          else
          {
            _stars[i].Style = _styleEmptyStar;
            _stars[i].Fill = _brushWhite;
          }
        }
      }
    }

  }
}
