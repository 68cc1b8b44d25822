using System;
using SHDocVw;

namespace PayPalHelper
{

	public class PayPalBuyNow
	{
		private string buttonID = string.Empty;
		private string seed = string.Empty;
		private string email = string.Empty;

		public PayPalBuyNow(string sButtonID, string sSeed, string sEmail)
		{
			this.ButtonID = sButtonID;
			this.Seed = sSeed;
			this.EMail = sEmail;
		}

		private string Url
		{
			get { return "https://www.paypal.com/us/cgi-bin/webscr"; }
		}

		private string Button
		{
			get { return "cmd=_s-xclick"; }
		}

		private string ButtonID
		{
			// The getter returns the field with its form prefix, while the setter stores only the
			// bare value.
			get { return "&hosted_button_id=" + System.Net.WebUtility.UrlEncode(buttonID); }
			set { buttonID = value; }
		}

		private string Seed
		{
			get { return "&on0=Seed&os0=" + System.Net.WebUtility.UrlEncode(seed); }
			set { seed = value; }
		}

		private string EMail
		{
			get { return "&on1=e-Mail&os1=" + System.Net.WebUtility.UrlEncode(email); }
			set { email = value; }
		}

		public override string ToString()
		{
			// Each piece after Button carries its own leading '&', so this order yields
			// "cmd=_s-xclick&hosted_button_id=...". Values are URL-encoded, so an '&' or '=' inside
			// one stays in its field.
			return Button + ButtonID + Seed + EMail;
		}

		public void SendPayment()
		{
			SHDocVw.InternetExplorer ie = null;

			try
			{
				// opens wrapped InternetExplorerClass instance
				ie = new InternetExplorerClass();
				ie.Visible = true;

				// prepares navigation parameters ...
				object url = Url;					// destination webpage url

				// Passing post data to Navigate2 makes the browser send a POST; the URL-encoded
				// form is plain ASCII.
				object postdata = System.Text.Encoding.ASCII.GetBytes(this.ToString());	// POST params

				object header = "Content-Type: application/x-www-form-urlencoded" +
					Convert.ToChar(10) + Convert.ToChar(13);							// header

				// navigates to webpage
				object oFlags = null;
				object oTargetFrameName = null;
				ie.Navigate2(ref url, ref oFlags, ref oTargetFrameName, ref postdata, ref header); 
			}
			catch (Exception ex) // i.e. can not navigate to webpage
			{
                // Failures are only printed, so the caller never learns that checkout did not
                // open.
                System.Console.WriteLine(ex.Message);
			}
		}

		private static string paramsToString(Param[] oParams)
		{
			string sParams = string.Empty;
			for (int i = 0; i < oParams.Length; i++)
			{
				Param param = oParams[i];
				// The '&' goes only between pairs; an empty array gives an empty string.
				if (sParams.Length > 0) sParams += "&";
				sParams += param.Name + "=" + System.Net.WebUtility.UrlEncode(param.Value);
			}
			return sParams;
		}
	}

	public struct Param
	{
		public string Name;
		public string Value;
	}
}
