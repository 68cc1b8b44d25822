// Stand-in for Internet Explorer's automation library SHDocVw, which these machines lack.
// It opens no window and sends nothing: Navigate2 writes to standard output the request
// that the browser would send.
using System;
using System.Text;

namespace SHDocVw
{
	public interface InternetExplorer
	{
		bool Visible { get; set; }
		void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
	}

	public class InternetExplorerClass : InternetExplorer
	{
		public bool Visible { get; set; }

		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			byte[] body = PostData as byte[];
			Console.WriteLine((body != null ? "POST " : "GET ") + URL);
			if (Headers != null)
				foreach (string header in Headers.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
					Console.WriteLine(header);
			if (body != null)
				Console.WriteLine(Environment.NewLine + Encoding.ASCII.GetString(body));
		}
	}
}
