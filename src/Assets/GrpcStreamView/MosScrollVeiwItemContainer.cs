using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MrGrpcStreamView
{
    public class MosScrollViewBaseItem
    {
        public string Content { get; set; }
    }

    public class StatusModel
    {
        public const int MSG_TYPE_ERROR = 0;
        public const int MSG_TYPE_WARNING = 1;
        public const int MSG_TYPE_INFO = 2;

        public string Message { get; set; }
        public int MessageType { get; set; } = MSG_TYPE_INFO;
    }
}
