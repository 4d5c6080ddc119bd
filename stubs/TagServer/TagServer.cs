/*
 * Stand-in for the production-line server. Listens on the URL given on the command line and
 * keeps the SN/ID pairs in memory:
 *   POST <url>QuaryDataInfos  body {SnCodeInput, IdCodeInput} -> pairs whose codes contain them
 *   POST <url>AddUpdateUnique body Unique -> {Code: 200} when added or already the same pair,
 *                                            {Code: 400} when SN or ID is paired otherwise
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace TagServer
{
    public class UniqueStore
    {
        private readonly List<JObject> uniques = new List<JObject>();

        public string Handle(string action, string body)
        {
            var request = JObject.Parse(body);
            lock (uniques)
            {
                switch (action)
                {
                    case "QuaryDataInfos":
                        string sn = (string)request["SnCodeInput"] ?? "";
                        string id = (string)request["IdCodeInput"] ?? "";
                        return JsonConvert.SerializeObject(uniques.Where(u => ((string)u["SnCode"]).Contains(sn) && ((string)u["IdCode"]).Contains(id)));
                    case "AddUpdateUnique":
                        var same = uniques.FirstOrDefault(u => (string)u["SnCode"] == (string)request["SnCode"] || (string)u["IdCode"] == (string)request["IdCode"]);
                        if (same == null)
                        {
                            uniques.Add(request);
                        }
                        else if ((string)same["SnCode"] == (string)request["SnCode"] && (string)same["IdCode"] == (string)request["IdCode"])
                        {
                            same["UpdatedTime"] = request["UpdatedTime"];
                        }
                        else
                        {
                            return JsonConvert.SerializeObject(new { Code = 400 });
                        }
                        return JsonConvert.SerializeObject(new { Code = 200 });
                    default:
                        return null;
                }
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var store = new UniqueStore();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("TagServer listening on " + url);
            while (true)
            {
                var context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string answer = null;
                try
                {
                    answer = store.Handle(context.Request.Url.AbsolutePath.Trim('/'), body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                context.Response.StatusCode = answer == null ? 400 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
