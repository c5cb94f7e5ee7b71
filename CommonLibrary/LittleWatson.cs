/*
 * Saves the extra text, message and stack trace of an exception to one file in the isolated store.
 * A later call to CheckForPreviousException asks the user whether to mail that report and then
 * deletes it either way. A new report overwrites the previous one, because CreateFile replaces an
 * existing file.
 */
namespace CommonLibrary
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Windows;
    using Microsoft.Phone.Tasks;

    /// <summary>
    /// Keeps a report of an unhandled exception in the isolated store and offers to e-mail it at
    /// the next start.
    /// </summary>
    public static class LittleWatson
    {
        private const string FileName = "LittleWatson.txt";

        public static void ReportException(Exception ex, string extra)
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (TextWriter output = new StreamWriter(store.CreateFile(FileName)))
                {
                    output.WriteLine(extra);
                    output.WriteLine(ex.Message);
                    output.WriteLine(ex.StackTrace);
                }
            }
            catch (Exception)
            {
                // Reporting runs while the app is failing; it must not throw in turn.
            }
        }

        public static void CheckForPreviousException(string text, string caption, string email, string subject)
        {
            // Stays null when there is no report, and the method then returns without prompting or
            // deleting anything.
            string contents = null;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(FileName))
                {
                    using (TextReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                    {
                        contents = reader.ReadToEnd();
                    }
                }
            }

            if (contents == null)
            {
                return;
            }

            if (MessageBox.Show(text, caption, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                EmailComposeTask emailComposeTask = new EmailComposeTask();
                emailComposeTask.To = email;
                emailComposeTask.Subject = subject;
                emailComposeTask.Body = contents;
                emailComposeTask.Show();
            }

            // Deleted whether the user chose OK or Cancel, so each report is offered only once.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.DeleteFile(FileName);
            }
        }
    }
}
