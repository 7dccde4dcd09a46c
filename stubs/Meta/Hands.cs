// Stand-in for the headset SDK's hand components (OVRHand, OVRSkeleton, OVRMesh, OVRMeshRenderer).
// A hand is tracked while the host tracks it (OVRPlugin); no skeleton or hand mesh ever initializes. The serialized fields keep the
// SDK's names, as scripts set them by reflection before the components wake.
using System.Collections.Generic;
using UnityEngine;

public class OVRHand : MonoBehaviour, OVRSkeleton.IOVRSkeletonDataProvider
{
    public enum Hand { None = -1, HandLeft = 0, HandRight = 1 }
    public enum TrackingConfidence { Low = 0, High = 0x3f800000 }

    [SerializeField] private Hand HandType = Hand.None;

    public bool IsTracked => HandType != Hand.None && OVRPlugin.hands[(int)HandType] != null;
    public TrackingConfidence HandConfidence => IsTracked ? TrackingConfidence.High : TrackingConfidence.Low;

    OVRSkeleton.SkeletonType OVRSkeleton.IOVRSkeletonDataProvider.GetSkeletonType() =>
        HandType == Hand.HandLeft ? OVRSkeleton.SkeletonType.HandLeft
        : HandType == Hand.HandRight ? OVRSkeleton.SkeletonType.HandRight
        : OVRSkeleton.SkeletonType.None;
}

public class OVRSkeleton : MonoBehaviour
{
    public enum SkeletonType { None = -1, HandLeft = 0, HandRight = 1 }

    public interface IOVRSkeletonDataProvider
    {
        SkeletonType GetSkeletonType();
    }

    [SerializeField] protected SkeletonType _skeletonType = SkeletonType.None;
    [SerializeField] protected bool _updateRootPose = false;

    public bool IsInitialized => false;
    public IList<OVRBone> Bones { get; } = new List<OVRBone>().AsReadOnly();
    public SkeletonType GetSkeletonType() => _skeletonType;
}

public class OVRBone
{
    public Transform Transform { get; set; }
}

public class OVRMesh : MonoBehaviour
{
    public bool IsInitialized => false;
}

public class OVRMeshRenderer : MonoBehaviour { }
