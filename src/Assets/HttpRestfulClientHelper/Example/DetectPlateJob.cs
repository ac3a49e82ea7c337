/*
 * Sends one image to a plate-recognition web API and hands the caller a list of the plates it
 * found. The endpoint and key come from saved preferences, falling back to the fixed URL and an
 * empty key. The image goes as base64 text in a POST body. Each entry of the response's results
 * array becomes one model that also carries the response-wide fields. A failure at any step is
 * logged and reported to the callback as a null list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Common;
using MrGrpcStreamView;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HttpRestfulClientHelper.Example
{
    /// <summary>
    /// Plate recognition by the OpenALPR cloud API's recognize_bytes
    /// </summary>
    public class DetectPlateJob
    {
        private const string DEFAULT_API_URL = "https://api.openalpr.com/v3/recognize_bytes";
        private const string COUNTRY = "kr";

        /// <summary>
        /// One client is shared by every call of every instance.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public static DetectPlateJob Instance => SingletonPattern<DetectPlateJob>.Instance;

        /// <summary>
        /// Calls back one model per plate found, an empty list when none, null when the call or the parse fails
        /// </summary>
        public async Task GetCarInfo(byte[] image, Action<List<CarDetectedModel>> callback)
        {
            List<CarDetectedModel> plateList = null;

            try
            {
                var prefs = SingletonPattern<PlayerPrefsHelper>.Instance;
                // With no saved values this gives DEFAULT_API_URL + "?country=kr&secret_key=" and
                // nothing after it; only the key is escaped, so a saved URL must already be valid
                // and must not hold its own query.
                var url = prefs.GetString("plateapiurl", DEFAULT_API_URL)
                    + "?country=" + COUNTRY + "&secret_key=" + Uri.EscapeDataString(prefs.GetString("plateapikey", ""));

                // The body is the base64 string as plain text, not the raw bytes.
                var response = await httpClient.PostAsync(url, new StringContent(Convert.ToBase64String(image)));
                response.EnsureSuccessStatusCode();

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // An empty results array gives an empty list; a missing one makes Select throw,
                // which the catch turns into a null list.
                plateList = json["results"].Select(result => new CarDetectedModel
                {
                    uuid = (string)json["uuid"],
                    dataType = (string)json["data_type"],
                    epochTime = (string)json["epoch_time"],
                    creditMonthUsed = (string)json["credits_monthly_used"],
                    creditMonthTotal = (string)json["credits_monthly_total"],
                    plate = (string)result["plate"],
                    confidence = (string)result["confidence"]
                }).ToList();
            }
            catch (Exception e)
            {
                Debug.LogError("GetCarInfo failed : " + e.Message);
            }

            // Runs outside the try, on whatever thread the awaits resumed on, so an exception
            // thrown by the callback is not logged here and faults the returned Task.
            callback(plateList);
        }
    }
}
