/*
 * Parses the server's reply about a donation payment from JSON or from an already decoded
 * dictionary, accepting both camelCase and snake_case keys for the link and order id.
 */
using System;
using System.Collections.Generic;

namespace FairyTailAwakened.Launcher
{
    public sealed class DonationPaymentResult
    {
        public bool Paid { get; set; }
        public bool Granted { get; set; }
        public string OrderId { get; set; }
        public string PaymentUrl { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// JSON that decodes to null gives the same result as a null map.
        /// </summary>
        public static DonationPaymentResult FromJson(string json)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var map = serializer.Deserialize<Dictionary<string, object>>(json);
            return FromMap(map);
        }

        /// <summary>
        /// A null map gives default values, with false flags and null strings. A map without a key
        /// gives empty strings and false instead.
        /// </summary>
        public static DonationPaymentResult FromMap(Dictionary<string, object> map)
        {
            if (map == null)
            {
                return new DonationPaymentResult();
            }

            string paymentUrl = string.Empty;
            // When both spellings are present, the camelCase key is used.
            if (map.ContainsKey("paymentUrl"))
            {
                paymentUrl = Convert.ToString(map["paymentUrl"]);
            }
            else if (map.ContainsKey("payment_url"))
            {
                paymentUrl = Convert.ToString(map["payment_url"]);
            }
            // A missing paid or granted key counts as false.
            bool paid = map.ContainsKey("paid") && Convert.ToBoolean(map["paid"]);
            bool granted = map.ContainsKey("granted") && Convert.ToBoolean(map["granted"]);
            string orderId = string.Empty;
            if (map.ContainsKey("orderId"))
            {
                orderId = Convert.ToString(map["orderId"]);
            }
            else if (map.ContainsKey("order_id"))
            {
                orderId = Convert.ToString(map["order_id"]);
            }
            return new DonationPaymentResult
            {
                Paid = paid,
                Granted = granted,
                OrderId = orderId,
                PaymentUrl = paymentUrl,
                Status = map.ContainsKey("status") ? Convert.ToString(map["status"]) : string.Empty
            };
        }
    }
}
