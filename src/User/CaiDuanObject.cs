/*
 * Fills a ComboBox with format choices from a JSON menu that is cached under "caiduanjson" after
 * the first download. A ComboBox named "outformatBill" receives billArr, and any other ComboBox
 * receives cardbuyArr.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Windows.Controls;

namespace evridor.User
{
    class CaiDuanObject
    {
        //tabbuyarr[]txtbuyarr[]redbuyarr[]cardbuyArr
        public class Item
        {
            [JsonProperty("format")]
            public string Format { get; set; }
            [JsonProperty("tag")]
            public string Tag { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
        }

        public class CaiDuan
        {
            [JsonProperty("tabbuyarr")]
            public List<Item> Tabbuyarr { get; set; }

            [JsonProperty("txtbuyarr")]
            public List<Item> Txtbuyarr { get; set; }

            [JsonProperty("redbuyarr")]
            public List<Item> Redbuyarr { get; set; }

            [JsonProperty("cardbuyArr")]
            public List<Item> CardbuyArr { get; set; }

            [JsonProperty("billArr")]
            public List<Item> BillArr { get; set; }

        }

        public static void GetCaiDuan(ComboBox format)
        {
            // An empty or null cached value triggers a fresh download. A download that returns ""
            // is stored as "", so the next call downloads again.
            string caiduan = Cache.GetCache("caiduanjson");

            if (caiduan == "" || caiduan == null)
            {
                string caiUrl = Data.siteurl + "user/publicClass/getCaiDan.json?servername="+Data.servername;
                 caiduan =GetCookie.HttpReturn(caiUrl, "", false);
                Cache.UpdateContent("caiduanjson", caiduan);
            }
            // Runs even when format is null, so a null argument still downloads and caches the
            // menu before returning below.
            var caiObject = JsonConvert.DeserializeObject<CaiDuan>(caiduan);
            var formatArr = new List<Item>();
            if (format != null)
            {
                if (format.Name == "outformatBill")
                {
                    formatArr = caiObject.BillArr;
                }
                else
                {
                    formatArr= caiObject.CardbuyArr;
                }
              
            }
            if (format == null)
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                // WPF throws InvalidOperationException when ItemsSource is set while Items holds
                // directly added entries, so those entries are cleared first.
                if (format.ItemsSource == null)
                {
                    format.Items.Clear();
                }
                format.ItemsSource = formatArr;
                var s = format.SelectedItem as Item;
                // If the new source leaves nothing selected, the first entry is selected.
                if (s == null)
                {
                    format.SelectedIndex = 0;
                } 
            }));
        }

    }
}
