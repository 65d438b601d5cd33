/*
 * Sends a form-encoded POST through one interface. Callers get an IHttpForm from the factory, fill
 * a request with a URL and a body string, and get back the raw response bytes together with their
 * UTF-8 text.
 */
using System.Net;
using System.Text;

namespace ObriVex.Net
{
    public interface IHttpForm
    {
        HttpFormResponse Post(HttpFormPostRawRequest request);
    }

    public class HttpFormPostRawRequest
    {
        public string Url { get; set; }

        public string Data { get; set; }
    }

    public class HttpFormResponse
    {
        public byte[] Bytes { get; set; }

        public string Response { get; set; }
    }

    public class HttpFormFactory
    {
        public static IHttpForm DefaultHttpForm()
        {
            return new HttpForm();
        }
    }

    public class HttpForm : IHttpForm
    {
        public HttpFormResponse Post(HttpFormPostRawRequest request)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // A null Data is sent as an empty body. The string goes out unchanged as UTF-8
                // bytes, with no escaping done here.
                var bytes = client.UploadData(request.Url, Encoding.UTF8.GetBytes(request.Data ?? ""));
                return new HttpFormResponse { Bytes = bytes, Response = Encoding.UTF8.GetString(bytes) };
            }
        }
    }
}
