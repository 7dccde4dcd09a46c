/*
 * Removes itself as soon as it wakes, so adding it to a GameObject leaves no component behind.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Selrilia.VR
{
	[Obsolete("SelriliaVRVideoServer is obsolete. Native SelriliaStreamPlugin is used instead.")]
	public class SelriliaVRVideoServer : MonoBehaviour
	{
		private void Awake()
		{
			DestroyImmediate(this);
		}
	}
}
