/*
 * Downloads a URL to a local file with a single HTTP GET.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;

namespace TorviLor.Dfu
{
    class FrimwareDownloadUtils
    {
        public static Task DownloadAsyncFile(string requestUri, string filename)
        {
		if (requestUri == null)
			throw new ArgumentNullException("requestUri");

		// A malformed string makes the Uri constructor throw before any request is sent.
		return DownloadAsync(new Uri(requestUri), filename);
	}

	public static async Task DownloadAsync(Uri requestUri, string filename)
	{
		if (filename == null)
			throw new ArgumentNullException("filename");

		// Get the file
		using (HttpClient httpClient = new HttpClient())
		{
			using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
			{
				// EnsureSuccessStatusCode throws on a non-success status before the FileStream is
				// opened, so a failed download leaves an existing file untouched; on success,
				// FileMode.Create overwrites it.
				using (HttpResponseMessage response = await httpClient.SendAsync(request))
				using (Stream contentStream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
				using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
					await contentStream.CopyToAsync(stream);
			}
		}
	}
    }
}
