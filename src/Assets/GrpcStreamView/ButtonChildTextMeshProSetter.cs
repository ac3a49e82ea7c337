/*
 * Sets the text color of the TMP_Text found on this object's first child.
 */
using TMPro;
using UnityEngine;

namespace MrGrpcStreamView
{
    public class ButtonChildTextMeshProSetter : MonoBehaviour
    {
        public void SetTextColorFirstChild(Color color)
        {
            transform.GetChild(0).GetComponent<TMP_Text>().color = color;
        }
    }
}
