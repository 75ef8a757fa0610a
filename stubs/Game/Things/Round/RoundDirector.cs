// Stand-in for the game's RoundDirector: the level's extraction points, its haul goal, the current point and what was completed.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public PhotonView photonView;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public ExtractionPoint extractionPointCurrent;
    public bool extractionPointActive;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    public int extractionPointSurplus;
    public int haulGoal;
    public int currentHaul;
    public int totalHaul;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjectsExtracted = new List<CosmeticWorldObject>();

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    // Each point's share of the level's goal.
    public int GoalPerPoint() => extractionPointList.Count > 0 ? Mathf.Max(100, Mathf.RoundToInt(haulGoal / (float)extractionPointList.Count / 100f) * 100) : haulGoal;

    public void RequestExtractionPointActivation(int photonViewID)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) RequestExtractionPointActivationRPC(photonViewID, default);
        else if (photonView != null) photonView.RPC("RequestExtractionPointActivationRPC", RpcTarget.MasterClient, photonViewID);
    }

    public void RequestExtractionPointActivationRPC(int photonViewID, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || extractionPointActive) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("ExtractionPointActivateRPC", RpcTarget.All, photonViewID);
        else ExtractionPointActivateRPC(photonViewID);
        if (extractionPointCurrent != null) extractionPointCurrent.ActivateByDirector(GoalPerPoint());
    }

    public void ExtractionPointActivateRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        extractionPointActive = true;
        foreach (var go in extractionPointList)
        {
            var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
            if (ep == null) continue;
            bool chosen = ep.photonView != null && ep.photonView.ViewID == photonViewID;
            if (chosen) extractionPointCurrent = ep;
            ep.isLocked = !chosen;
            // On the other machines the activation sets the point going; the master sets it through its state.
            if (chosen && !SemiFunc.IsMasterClientOrSingleplayer()) ep.StateSetRPC(ExtractionPoint.State.Active, _info);
        }
    }

    readonly HashSet<ExtractionPoint> completed = new HashSet<ExtractionPoint>();

    public void ExtractionCompleted(ExtractionPoint point)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !completed.Add(point)) return;
        extractionPointsCompleted++;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("ExtractionCompletedRPC", RpcTarget.All);
        else ExtractionCompletedRPC();
        if (extractionPointsCompleted >= extractionPointList.Count)
        {
            if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("ExtractionCompletedAllRPC", RpcTarget.All);
            else ExtractionCompletedAllRPC();
        }
    }

    public void ExtractionCompletedRPC()
    {
        extractionPointActive = false;
        foreach (var go in extractionPointList)
        {
            var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
            if (ep != null) ep.isLocked = false;
        }
    }

    public void ExtractionCompletedAllRPC() { allExtractionPointsCompleted = true; }
}
