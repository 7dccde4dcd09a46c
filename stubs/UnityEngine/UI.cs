// Stand-in for the engine's uGUI (UnityEngine.UI): the controls store their values.
namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		public string text;
	}
}
