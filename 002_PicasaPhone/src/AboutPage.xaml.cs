/*
 * About screen whose trial-dependent parts are set twice: the constructor shows or hides the trial
 * text once, and each navigation to the page re-checks the trial state to size the buy column and
 * show or hide the buy button. The other handlers start phone tasks for rating the app and
 * composing a feedback e-mail, or navigate to the privacy statement page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using CommonLibrary;
using Microsoft.Phone.Tasks;

namespace PicasaPhone
{
   public partial class AboutPage : PhoneApplicationPage
   {
      /// <summary>
      /// Relative URI that callers pass to navigation to open this page.
      /// </summary>
      public static readonly Uri PageUri = new Uri("/AboutPage.xaml", UriKind.Relative);

      public AboutPage()
      {
         InitializeComponent();

         TrialVersionText.Visibility = TrialHelper.IsTrial() ? Visibility.Visible : Visibility.Collapsed;
      }

      protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
      {
         bool isTrial = TrialHelper.IsTrial();
         // In trial mode the buy column takes one star of the remaining width; otherwise it gets
         // zero width so it takes no space.
         BuyColumnDefinition.Width = isTrial ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
         BuyAppButton.Visibility = TrialHelper.IsTrial() ? Visibility.Visible : Visibility.Collapsed;
         base.OnNavigatedTo(e);
      }

      private void OnBuyAppButtonClick(object sender, RoutedEventArgs e)
      {
         TrialHelper.Buy();
      }

      private void OnRateAppButtonClick(object sender, RoutedEventArgs e)
      {
         MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();

         marketplaceReviewTask.Show();
      }

      private void OnSendFeedbackButtonClick(object sender, RoutedEventArgs e)
      {
         // The subject joins the ApplicationName and ApplicationVersion application resources with
         // a space and appends ": Feedback".
         EmailComposeTask emailComposeTask = new EmailComposeTask
         {
            To = "feedback@photoviewer.example",
            Subject = string.Format("{0} {1}: Feedback", Application.Current.Resources["ApplicationName"], Application.Current.Resources["ApplicationVersion"])
         };

         emailComposeTask.Show();
      }

      private void OnPrivacyStatementButtonClick(object sender, RoutedEventArgs args)
      {
         NavigationService.SafeNavigate(PrivacyStatementPage.PageUri);
      }
   }
}
