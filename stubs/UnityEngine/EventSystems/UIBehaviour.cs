// Stand-in for UnityEngine.EventSystems.UIBehaviour: the base of the UI components, with the
// engine's messages as protected virtuals that the player loop finds by name.
namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() {}
		protected virtual void OnEnable() {}
		protected virtual void Start() {}
		protected virtual void OnDisable() {}
		protected virtual void OnDestroy() {}
		protected virtual void OnRectTransformDimensionsChange() {}
		protected virtual void OnTransformParentChanged() {}

		public virtual bool IsActive()
		{
			return isActiveAndEnabled;
		}
	}
}
