/*
 * Posts the tracker CSV to the bet-tracking service with a bearer token and turns the outcome into
 * a message for the user. QuavodorRequest builds the JSON body from the CSV text. A reply that
 * contains the word success yields a count message, and every failure returns text instead of
 * throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Quavodor.Common.Quavodor
{
    public class QuavodorApi
    {
        public static async Task<string> Sync(string fileName, string csvData, string sourceType, string token)
        {
            try
            {
                var quavodorRequest = QuavodorRequest.Create(fileName, csvData, sourceType);

                var request = await Task.Run(() => WebRequest.Create("https://quavodor.com/api/bets") as HttpWebRequest);
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/json; charset=utf-8";
                // HTTP/1.0 without keep-alive, so each sync opens and closes its own connection.
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;

                var responseData = string.Empty;

                var postData = JsonConvert.SerializeObject(quavodorRequest);
                // UTF-8, as the content type declares, so names with accents reach the server intact.
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                var postBytes = encoding.GetBytes(postData);
                request.ContentLength = postBytes.Length;
                using (var outStream = await request.GetRequestStreamAsync())
                    outStream.Write(postBytes, 0, postBytes.Length);

                using (HttpWebResponse response = (HttpWebResponse)(await request.GetResponseAsync()))
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        responseData = sr.ReadToEnd();
                }

                if (responseData.ToLower().Contains("success"))
                    return string.Format("Synced {0} Bets", quavodorRequest.csv.Count - 1);
                return responseData;
            }
            catch (WebException ex)
            {
                // A WebException without a response returns its message; one with a response
                // returns the server's error body.
                if (ex.Response == null)
                    return ex.Message;
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
