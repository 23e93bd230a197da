using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SellaNia.Protocols.ThingSpeak
{
    /// <summary>
    /// Simple ThingSpeak interface for the Gadgeteer framework
    /// https://www.thingspeak.com
    /// </summary>
    public static class ThingSpeak
    {
        /// <summary>
        /// Every request path below is appended to this root, so it must keep its trailing slash;
        /// the setting THINGSPEAK_URL, when given, replaces it and must end in a slash too.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("THINGSPEAK_URL") ?? "https://api.thingspeak.com/";

        /// <summary>
        /// POST data to ThingSpeak.
        /// </summary>
        /// <param name="channelKey">API key to ThingSpeak channel.</param>
        /// <param name="field1">Field 1 data (optional).</param>
        /// <param name="field2">Field 2 data (optional).</param>
        /// <param name="field3">Field 3 data (optional).</param>
        /// <param name="field4">Field 4 data (optional).</param>
        /// <param name="field5">Field 5 data (optional).</param>
        /// <param name="field6">Field 6 data (optional).</param>
        /// <param name="field7">Field 7 data (optional).</param>
        /// <param name="field8">Field 8 data (optional).</param>
        /// <returns></returns>
        public static int PostFeed(string channelKey, string field1 = "", string field2 = "", string field3 = "",
                                         string field4 = "", string field5 = "", string field6 = "",
                                         string field7 = "", string field8 = "")
        {
            // The key is escaped so characters such as '&' or '=' cannot split the query string; a
            // null key throws here before any request is sent.
            string requestUrl = "update?key=" + Uri.EscapeDataString(channelKey);

            // Only non-empty fields are sent, so an empty string means "leave this field out", not
            // "set it to empty". A null field still passes this test and reaches EscapeDataString.
            if (field1 != string.Empty)
                requestUrl = requestUrl + "&field1=" + Uri.EscapeDataString(field1);
            if (field2 != string.Empty)
                requestUrl = requestUrl + "&field2=" + Uri.EscapeDataString(field2);
            if (field3 != string.Empty)
                requestUrl = requestUrl + "&field3=" + Uri.EscapeDataString(field3);
            if (field4 != string.Empty)
                requestUrl = requestUrl + "&field4=" + Uri.EscapeDataString(field4);
            if (field5 != string.Empty)
                requestUrl = requestUrl + "&field5=" + Uri.EscapeDataString(field5);
            if (field6 != string.Empty)
                requestUrl = requestUrl + "&field6=" + Uri.EscapeDataString(field6);
            if (field7 != string.Empty)
                requestUrl = requestUrl + "&field7=" + Uri.EscapeDataString(field7);
            if (field8 != string.Empty)
                requestUrl = requestUrl + "&field8=" + Uri.EscapeDataString(field8);

            var request = (HttpWebRequest) WebRequest.Create(BaseUrl + requestUrl);
            // Blocking on .Result makes this method synchronous; a failed request surfaces as an
            // AggregateException from this line, not as the IOException below.
            var response = request.GetResponseAsync().Result;
            var sBuffer = "";
            try
            {
                // A failure while reading the body is reported as an IOException holding its cause.
                sBuffer = ReadStreamAsString(response.GetResponseStream()).Result;
            }
            catch (Exception ex)
            {
                throw new IOException(
                    "An network-related error occured in the ThingSpeak API Post method.  Please check the inner exception",
                    ex);
            }
            finally
            {
                // Releases the connection along with the response stream.
                response.Dispose();
            }

            
            try
            {
                // The body is expected to be a bare integer; any other text, including an empty
                // body, is rethrown with that text in the message.
                return int.Parse(sBuffer);
            }
            catch (Exception)
            {
                throw new IOException("The ThingSpeak server returned an error message : " + sBuffer);
            }
        }


        /// <summary>
        ///     <para>
        ///         POST data to ThingSpeak.
        ///     </para>
        /// </summary>
        /// <param name="channelKey">
        ///     <para>API key to ThingSpeak channel.</para>
        /// </param>
        /// <param name="fieldNumber">
        ///     <para>Field number to push post (1-8).</para>
        /// </param>
        /// <param name="fieldValue">
        ///     <para>Field value to post.</para>
        /// </param>
        /// <returns></returns>
        public static int PostFeed(string channelKey, int fieldNumber, string fieldValue)
        {
            // Maps a 1-based field number onto the positional parameters of the eight-field
            // overload, with every other field left empty so it is not sent.
            switch (fieldNumber)
            {
                case 1:
                    return PostFeed(channelKey, fieldValue, "", "", "", "", "", "", "");
                case 2:
                    return PostFeed(channelKey, "", fieldValue, "", "", "", "", "", "");
                case 3:
                    return PostFeed(channelKey, "", "", fieldValue, "", "", "", "", "");
                case 4:
                    return PostFeed(channelKey, "", "", "", fieldValue, "", "", "", "");
                case 5:
                    return PostFeed(channelKey, "", "", "", "", fieldValue, "", "", "");
                case 6:
                    return PostFeed(channelKey, "", "", "", "", "", fieldValue, "", "");
                case 7:
                    return PostFeed(channelKey, "", "", "", "", "", "", fieldValue, "");
                case 8:
                    return PostFeed(channelKey, "", "", "", "", "", "", "", fieldValue);
                // Any number outside 1-8, including zero and negatives, is posted to field 8.
                default:
                    return PostFeed(channelKey, "", "", "", "", "", "", "", fieldValue);
            }
        }

        /// <summary>
        /// Pop queued command from ThingSpeak TalkBack.
        /// </summary>
        /// <param name="talkBackId">ThingSpeak TalkBack identifier</param>
        /// <param name="apiKey">The TalkBack API key</param>
        /// <returns></returns>
        public static string RetrieveTalkBackCommand(string talkBackId, string apiKey)
        {
            var request =
                (HttpWebRequest)
                WebRequest.Create(BaseUrl + "talkbacks/" + Uri.EscapeDataString(talkBackId) + "/commands/execute?api_key=" +
                                  Uri.EscapeDataString(apiKey));
            // As in PostFeed, a failed request throws from this .Result before the try block, so
            // it is not wrapped in the IOException below.
            var response = request.GetResponseAsync().Result;
            try
            {
                // The reply is read into a fixed 160-byte buffer; once it is full, Read is asked
                // for zero bytes, returns 0 and ends the loop, so longer replies are cut at 160
                // bytes.
                byte[] dataIn = new byte[160];
                int count = 0;
                int subCount;
                Stream responseStream = response.GetResponseStream();
                do
                {
                    // A 10 ms pause before each read blocks the calling thread for that time.
                    Task.Delay(TimeSpan.FromMilliseconds(10)).Wait();
                    subCount = responseStream.Read(dataIn, count, dataIn.Length - count);
                    count += subCount;
                } while (subCount > 0);
                
                // An empty body yields an empty string, meaning no command was queued or returned.
                if (count > 0) return new string(Encoding.UTF8.GetChars(dataIn, 0, count));
                return "";
            }
            catch (Exception ex)
            {
                throw new IOException(
                    "An network-related error occured in the ThingSpeak API Post method.  Please check the inner exception",
                    ex);
            }
            finally
            {
                response.Dispose();
            }
        }

        /// <summary>
        /// Reads until the stream reports end of data, with at most 128 bytes kept; once the buffer
        /// is full a zero-length read ends the loop and the rest is dropped.
        /// </summary>
        private static async Task<string> ReadStreamAsString(Stream stream)
        {
            var data = new byte[128];
            int count = 0;
            // loop until all bytes read and tally up total count
            int subCount;
            do
            {
                // Resumes on the thread pool, since PostFeed blocks its calling thread on the result.
                await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
                subCount = stream.Read(data, count, data.Length - count);
                count += subCount;
            } while (subCount > 0);
            
            // Decodes only the bytes actually read; a multi-byte UTF-8 character split at the
            // 128-byte limit decodes to a replacement character.
            return new string(Encoding.UTF8.GetChars(data, 0, count));
        }
    }
}
