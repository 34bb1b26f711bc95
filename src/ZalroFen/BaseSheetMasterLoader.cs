/*
 * Fetches a range from the Google Sheets values API and replaces a master asset's rows with what a
 * subclass parses from it. LoadFromSheet starts the load and returns at once. The load reads the
 * sheet ID, API key and range from PlayerPrefs under the keys the subclass names, then builds the
 * URL. It waits for the request and the body by polling once a frame. ReadValues turns the JSON
 * into string rows; the first row becomes the header, and ParseRows maps the rest to TData.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace ZalroFen
{
    /// <summary>
    /// Google スプレッドシート（values API）からマスタを読み込む Loader の基底。
    ///
    /// シートID・APIキー・範囲は PlayerPrefs の PrefKey* に保存しておく。
    /// 1行目をヘッダ、残りを行として ParseRows に渡し、結果で Datas を置き換える。
    /// </summary>
    public abstract class BaseSheetMasterLoader<TContainer, TData> : MonoBehaviour
        where TContainer : MasterBase, IMasterContainer<TData>
    {
        /// <summary>
        /// As a static field of a generic class, this is one client for each TContainer/TData pair,
        /// shared by every loader of that pair and reused across loads.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient();

        [Header("読み込み先")]
        [SerializeField] private TContainer masters;

        [Header("Sheets API")]
        [SerializeField] private string apiBaseAddress = "https://sheets.googleapis.com/";

        protected abstract string PrefKeySheetId { get; }

        protected abstract string PrefKeyApiKey { get; }

        protected abstract string PrefKeyRange { get; }

        /// <summary>
        /// Used when no range is stored under PrefKeyRange.
        /// </summary>
        protected abstract string DefaultRange { get; }

        /// <summary>
        /// Receives the first row as header and the rest in sheet order, unpadded, so a row can be
        /// shorter than the header; the returned list becomes the whole of masters.Datas.
        /// </summary>
        protected abstract List<TData> ParseRows(string[] header, List<string[]> rows);

        /// <summary>
        /// エディタのボタンから呼ぶ。応答はプレイヤーループ上で待つので、結果は後のフレームで反映される。
        /// </summary>
        public void LoadFromSheet()
        {
            LoadFromSheetAsync().Forget();
        }

        private async UniTaskVoid LoadFromSheetAsync()
        {
            if (masters == null)
            {
                Debug.LogWarning($"{name}: 読み込み先のマスタが未設定です", this);
                return;
            }

            string sheetId = PlayerPrefs.GetString(PrefKeySheetId, string.Empty);
            string apiKey = PlayerPrefs.GetString(PrefKeyApiKey, string.Empty);
            string range = PlayerPrefs.GetString(PrefKeyRange, string.Empty);
            if (string.IsNullOrWhiteSpace(range))
            {
                range = DefaultRange;
            }

            // On any failure below the masters keep their current rows.
            if (string.IsNullOrWhiteSpace(sheetId) || string.IsNullOrWhiteSpace(apiKey))
            {
                Debug.LogWarning($"{name}: シートID または APIキー が未設定です ({PrefKeySheetId}, {PrefKeyApiKey})", this);
                return;
            }

            // TrimEnd leaves exactly one slash whatever the base address ends with, and each part
            // is escaped, so a range such as Sheet1!A1:C is sent as Sheet1%21A1%3AC.
            string url = $"{apiBaseAddress.TrimEnd('/')}/v4/spreadsheets/{Uri.EscapeDataString(sheetId)}/values/{Uri.EscapeDataString(range)}?key={Uri.EscapeDataString(apiKey)}";

            string json;
            try
            {
                // The tasks are polled from the player loop, so the code after each wait runs on the main thread.
                Task<HttpResponseMessage> request = httpClient.GetAsync(url);
                // IsCompleted is checked once a frame, so GetResult below never blocks; a failed
                // request rethrows there, and an HttpRequestException is caught below.
                await UniTask.WaitUntil(() => request.IsCompleted);
                using HttpResponseMessage response = request.GetAwaiter().GetResult();
                // Any non-2xx status is logged with its code, reason and the range, and the body
                // is not read.
                if (!response.IsSuccessStatusCode)
                {
                    Debug.LogError($"{name}: シートを取得できません ({(int)response.StatusCode} {response.ReasonPhrase}) range={range}", this);
                    return;
                }

                Task<string> read = response.Content.ReadAsStringAsync();
                await UniTask.WaitUntil(() => read.IsCompleted);
                json = read.GetAwaiter().GetResult();
            }
            catch (HttpRequestException e)
            {
                Debug.LogError($"{name}: Sheets API に接続できません: {e.Message}", this);
                return;
            }

            List<string[]> rows = ReadValues(json);
            // A response without a values property gives zero rows and stops here, before
            // ParseRows.
            if (rows.Count == 0)
            {
                Debug.LogWarning($"{name}: シートが空です range={range}", this);
                return;
            }

            // Three rows give a header and two data rows; a header-only sheet reaches ParseRows
            // with an empty list, and an empty result then clears the masters.
            string[] header = rows[0];
            rows.RemoveAt(0);
            List<TData> datas = ParseRows(header, rows);

            // Runs only after ParseRows returns, and refills the existing list instead of
            // assigning a new one, so holders of Datas see the new rows.
            masters.Datas.Clear();
            masters.Datas.AddRange(datas);
            Debug.Log($"{name}: {datas.Count} 件読み込みました range={range}", this);
        }

        /// <summary>
        /// {"range": ..., "values": [[...], ...]} の values を行の配列にする。空のシートでは values が無い。
        /// </summary>
        private static List<string[]> ReadValues(string json)
        {
            List<string[]> rows = new List<string[]>();
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("values", out JsonElement values))
            {
                return rows;
            }

            foreach (JsonElement row in values.EnumerateArray())
            {
                List<string> cols = new List<string>();
                foreach (JsonElement cell in row.EnumerateArray())
                {
                    // Non-string cells (numbers, booleans) keep their JSON text.
                    cols.Add(cell.ToString());
                }

                rows.Add(cols.ToArray());
            }

            return rows;
        }
    }
}
