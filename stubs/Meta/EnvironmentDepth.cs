// Stand-in for the headset SDK's environment depth (Meta.XR.EnvironmentDepth).
using UnityEngine;

namespace Meta.XR.EnvironmentDepth
{
	public class EnvironmentDepthManager : MonoBehaviour { }
}
