using UnityEngine;

public class MobilePhoneController : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // This object stays active only on handheld devices.
        if (SystemInfo.deviceType == DeviceType.Handheld)
        {
            gameObject.SetActive(true);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
}
