/*
 * Scene component that only stores a GameObject reference, parentForPrefabs, set in the inspector.
 */
using UnityEngine;

namespace dalbeTia.PrefabPainter
{
    public class PrefabPainterSceneSettings : MonoBehaviour
    {

        #region PPP scene initial settings

        public GameObject parentForPrefabs;

        #endregion
    }
}
