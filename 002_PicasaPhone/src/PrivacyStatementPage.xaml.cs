/*
 * Backs a phone page that only loads its XAML content and exposes the relative URI for navigating
 * to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Microsoft.Phone.Controls;


namespace PicasaPhone
{
	public partial class PrivacyStatementPage : PhoneApplicationPage
	{
		public PrivacyStatementPage ()
		{
			InitializeComponent ();
		}


		public static readonly Uri PageUri = new Uri ("/PrivacyStatementPage.xaml", UriKind.Relative);
	}
}
