/*
 * Bit flags for VR controller buttons and touches, combined with bitwise OR.
 */
using System;
using UnityEngine;

namespace Selrilia.VR
{
	[Flags]
	public enum VRButtonFlags : uint
	{
		None = 0u,
		PrimaryButton = 1u,
		SecondaryButton = 2u,
		PrimaryTouch = 4u,
		SecondaryTouch = 8u,
		TriggerButton = 16u,
		GripButton = 32u,
		ThumbstickClick = 64u,
		ThumbstickTouch = 128u,
		MenuButton = 256u,
		/// <summary>
		/// Takes the top bit (1u &lt;&lt; 31), well clear of the button bits 0 to 8.
		/// </summary>
		ClientWantsDepth = 2147483648u
	}
}
