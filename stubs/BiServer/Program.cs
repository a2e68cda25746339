// A stand-in for the BI collection server, for running InstallerBIHelper here: it prints each
// event that is posted to it and answers 200.
using System;
using System.IO;
using System.Net;
using System.Web;

namespace BiServer
{
    internal static class Program
    {
        /// <summary>
        /// Listens on http://127.0.0.1:5080/ until it is stopped. A POST's "data" field is written as
        /// one line to standard output; a POST without it gets 400.
        /// </summary>
        private static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:5080/");
            listener.Start();
            Console.Error.WriteLine("BiServer listening on http://127.0.0.1:5080/");
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                var data = context.Request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(body)["data"] : null;
                if (data == null)
                {
                    context.Response.StatusCode = 400;
                }
                else
                {
                    Console.WriteLine(data);
                }

                context.Response.Close();
            }
        }
    }
}
