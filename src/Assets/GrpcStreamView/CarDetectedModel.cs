/*
 * Holds one plate detection result with every field, including plate and confidence, kept as a
 * string. ToString joins them into bracketed name:value pairs for log lines.
 */
using UnityEngine;

namespace MrGrpcStreamView
{
    public class CarDetectedModel
    {
        // 감지 uuid
        public string uuid { get; set; }

        // 월 사용량 
        public string creditMonthUsed { get; set; }

        // 월 전체 크레딧
        public string creditMonthTotal { get; set; }
        
        public string dataType { get; set; }
        public string epochTime { get; set; }

        // 차량 번호 
        public string plate { get; set; }

        // Confidence 
        public string confidence { get; set; }

        public override string ToString()
        {
            // A null field shows as empty text, because string concatenation treats null as an
            // empty string.
            return "[uuid:" + uuid + "], [creditMonthUsed:" + creditMonthUsed + "], [creditMonthTotal:" + creditMonthTotal + "], [datatype:" +  dataType + "], [epochTime:" + epochTime + "], [plate:" + plate + "], [confidence:" + confidence + "]";
        }
    }
}
