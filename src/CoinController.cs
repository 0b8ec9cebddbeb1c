/*
 * A gold coin that adds its value to RansomHandler when picked up and then destroys itself,
 * showing a scan node only when scanning is enabled.
 */
using UnityEngine;

namespace RansomLC
{
    public class CoinController : MonoBehaviour
    {
        public int value;
        public ScanNodeProperties scan;
        public void OnPickup()
        {
            RansomHandler.Instance.DepositGold(value);
            Destroy(gameObject);
        }

        private void Start()
        {
            if (RansomNetworkManager.Instance.scanNodes)
            {
                scan.gameObject.SetActive(true);
                // With value 25, the scan node reports scrap value 25 and the subtext "Value: 25".
                scan.scrapValue = value;
                scan.subText = "Value: " + value.ToString();
            }
        }
    }
}
