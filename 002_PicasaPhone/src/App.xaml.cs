using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PicasaPhone.ViewModels;
using CommonLibrary;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using PicasaPhone.Storage;
using Microsoft.Phone.Marketplace;

namespace PicasaPhone
{
   public partial class App : Application
   {
      public static MainViewModel MainViewModel
      {
         get
         {
            if (mainViewModel == null)
               mainViewModel = new MainViewModel();
            return mainViewModel;
         }
      }

      /// <summary>
      /// Drops the shared view model; the next MainViewModel access builds a fresh one.
      /// </summary>
      internal static void GenerateNewMainViewModel()
      {
         mainViewModel = null;
      }

      public AppPhoneApplicationFrame RootFrame { get; private set; }

      public App()
      {
         // Touch the XNA MediaPlayer queue early and pump the XNA dispatcher.
         MediaPlayer.Queue.ToString();
         FrameworkDispatcher.Update();

         // Global handler for uncaught exceptions.
         UnhandledException += Application_UnhandledException;

         // Show graphics profiling information while debugging.
         if (System.Diagnostics.Debugger.IsAttached)
         {
            // Display the current frame rate counters.
            Application.Current.Host.Settings.EnableFrameRateCounter = true;
         }

         InitializeComponent();
         InitializePhoneApplication();

         // Disable idle detection while the application is running.
         PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;

         RootFrame.Obscured += RootFrame_Obscured;
         RootFrame.Unobscured += RootFrame_Unobscured;
      }

      void RootFrame_Unobscured(object sender, EventArgs e)
      {
      }

      void RootFrame_Obscured(object sender, ObscuredEventArgs e)
      {
      }

      // Code to execute when the application is launching (eg, from Start)
      // This code will not execute when the application is reactivated
      private void Application_Launching(object sender, LaunchingEventArgs e)
      {
      }

      // Code to execute when the application is activated (brought to foreground)
      // This code will not execute when the application is first launched
      private void Application_Activated(object sender, ActivatedEventArgs e)
      {
         // Deactivation paused the uploads; an app brought back with its view model still in
         // memory resumes them, as loading the data does.
         if (mainViewModel != null && MainViewModel.PhotoUploadScheduler.HasUploads)
            MainViewModel.PhotoUploadScheduler.Start();
      }

      // Code to execute when the application is deactivated (sent to background)
      // This code will not execute when the application is closing
      private void Application_Deactivated(object sender, DeactivatedEventArgs e)
      {
         // 1. Save cache
         FlushCacheCatalog();

         // 2. Pause the uploads and save upload history
         PauseAndSaveUploadSession();
      }

      // Code to execute when the application is closing (eg, user hit Back)
      // This code will not execute when the application is deactivated
      private void Application_Closing(object sender, ClosingEventArgs e)
      {
         // 1. Save cache
         FlushCacheCatalog();
         // 2. Pause the uploads and save upload history
         PauseAndSaveUploadSession();
      }

      /// <summary>
      /// Cache catalogs and upload history are written on deactivation, closing and unhandled
      /// exceptions, so cached files stay indexed across runs.
      /// </summary>
      private static void FlushCacheCatalog()
      {
         PhotoCacheManager.FlushThumbCacheCatalog();
         PhotoCacheManager.FlushPhotoCacheCatalog();
         UploadManager.FlushUploadHistory();
      }

      private void PauseAndSaveUploadSession()
      {
         // The backing field is checked instead of the property, so a closing app that never built
         // a view model does not create one just to save an empty session.
         if (mainViewModel != null)
         {
            PhotoUploadScheduler uploadScheduler = MainViewModel.PhotoUploadScheduler;
            if (uploadScheduler.IsUploading)
               uploadScheduler.Stop();
            uploadScheduler.SaveSession();
         }
      }

      // Code to execute if a navigation fails
      private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
      {
         LittleWatson.ReportException(e.Exception, "Navigation Failed");
         if (System.Diagnostics.Debugger.IsAttached)
         {
            // A navigation has failed; break into the debugger
            System.Diagnostics.Debugger.Break();
         }
      }

      // Code to execute on Unhandled Exceptions
      private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
      {
         // The exception is recorded before flushing, so it is kept even if the flush also fails.
         LittleWatson.ReportException(e.ExceptionObject, "Unhandled Exception");

         // Prevent data loss caused by an exception (it could prevent the data to be saved to isolated storage).
         try
         {
            // A failure while flushing is swallowed so it cannot replace the original exception.
            FlushCacheCatalog();
         }
         catch (Exception) // In case we made a mistake
         {
            if (System.Diagnostics.Debugger.IsAttached)
            {
               // Unhandled Exceptions in the Silverlight Framework
               System.Diagnostics.Debugger.Break();
            }
         }

         if (System.Diagnostics.Debugger.IsAttached)
         {
            // An unhandled exception has occurred; break into the debugger
            System.Diagnostics.Debugger.Break();
         }
      }

      #region Phone application initialization

      private static MainViewModel mainViewModel = null;
      private bool phoneApplicationInitialized = false;

      // Avoid double-initialization
      private void InitializePhoneApplication()
      {
         if (phoneApplicationInitialized)
            return;

         // Frame to act as the navigation context and navigate to the first page
         RootFrame = new AppPhoneApplicationFrame();
         // RootVisual is set only after the first navigation completes, which avoids showing an
         // empty frame at startup.
         RootFrame.Navigated += CompleteInitializePhoneApplication;
         RootFrame.NavigationFailed += RootFrame_NavigationFailed;

         // Ensure we don't initialize again
         phoneApplicationInitialized = true;
      }

      // Do not add any additional code to this method
      private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
      {
         // Set the root visual to allow the application to render
         if (RootVisual != RootFrame)
            RootVisual = RootFrame;

         // Remove this handler since it is no longer needed
         RootFrame.Navigated -= CompleteInitializePhoneApplication;
      }

      #endregion
   }
}
