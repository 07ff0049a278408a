/*
 * Each frame, shows the level two model instead of level one once the shared upgrade level reaches
 * the requirement.
 */
using UnityEngine;

public class HQUpgradeManager : MonoBehaviour
{
    public HQUpgradeData upgradeData;
    public int level2Requirement = 5;

    public GameObject level1Model;
    public GameObject level2Model;

    private void Update()
    {
        if (upgradeData.upgradeLevel >= level2Requirement)
        {
            level1Model.SetActive(false);
            level2Model.SetActive(true);
        }
    }
}
