using UnityEngine;

#if UNITY_5_3_OR_NEWER
using UnityEngine.UI;
#endif



[RequireComponent(typeof(RectTransform))]
public class SizeToScreen : MonoBehaviour
    {
    #region ======================== Variables

    private RectTransform     m_rt;
    private Canvas            m_canvas;

    #endregion ======================== Variables
	#region ======================== MonoBehaviors

	private void Awake()
	    {
        m_rt = transform as RectTransform;
	    }


    private void Start()
        {
        UpdateCanvas();
        }


    private void OnTransformParentChanged()
        {
        UpdateCanvas();
        }


    private void UpdateCanvas()
        {
        m_canvas = GetComponentInParent<Canvas>();
        UpdateFit();
        }


    private void LateUpdate()
        {
        UpdateFit();
        }

	#endregion ======================== 
	#region ======================== Functions
	
	private void UpdateFit()
	    {
        if (m_canvas == null || m_rt == null)
            return;

        RectTransform rtCanvas = m_canvas.transform as RectTransform;

        m_rt.sizeDelta = rtCanvas.sizeDelta;
        m_rt.position = rtCanvas.position;
	    }

	#endregion ======================== 
	}
