using UnityEngine;

public class cameraManager : MonoBehaviour
{
    public bool playerCamSwitchBool;

    public void playerCamUpdate()
    {
        var player = playerMovement.Instance;
        if (player == null) return;

        var cams = player.GetComponentInChildren<Unity.Cinemachine.CinemachineVirtualCameraBase>();
        if (cams == null) return;

        playerCamSwitchBool = !playerCamSwitchBool;
        // Alternates between priority 11 and 9 so the player camera wins or loses against a camera
        // at priority 10.
        cams.Priority = playerCamSwitchBool ? 11 : 9;
    }
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
