/*
 * Drives a transform's local position and z rotation from script expressions each tick. On the
 * first tick it records the local position and Euler angles as a base, and every later value is
 * added to that base rather than accumulated. While Init has supplied an evaluation context, it is
 * pushed before any expression is evaluated and popped afterwards, so expressions resolve against
 * the data given to Init. Each result is divided by divisor when that is non-zero. The angle
 * either jumps straight to its value when snap is set or follows it through a damped spring.
 */
using UnityEngine;

public class PropScripted : PropAnimating
{
    public string xExpression;
    public string yExpression;
    public string angleExpression;
    public int divisor;
    public bool snap;
    public float spring = 10f;

    bool m_fInitted;
    Vector3 m_posLocalBase;
    Vector3 m_eulerLocalBase;
    MEvalContext m_ectx;

    Smoother m_smoothAngle = new Smoother();

    /// <summary>
    /// Damped spring that chases a target value: svG is its velocity and gPrev its current
    /// position. gPrev is NaN until the first call seeds it with the target, so the first frame
    /// does not swing in from zero.
    /// </summary>
    class Smoother
    {
        public float svG;
        public float spring;
        public float gPrev = float.NaN;

        public float GNext(float gCur, float dT)
        {
            if (float.IsNaN(gPrev))
                gPrev = gCur;

            // A damping of 2·√spring makes the spring critically damped. With spring 10, gPrev 0
            // at rest, target 1 and dT 0.1: force is 10, accel is 10, svG becomes 1 and the result
            // is 0.1.
            float damping = Mathf.Sqrt(spring) * 2f;
            float force = (gCur - gPrev) * spring;
            float drag = svG * damping;
            float accel = force - drag;
            svG += accel * dT;
            gPrev += svG * dT;
            return gPrev;
        }
    }

    float GEvaluateRaw(speedstr str)
    {
        str = Madlib.StrNoErrors(str);
        if (speedstr.IsNullOrEmpty(str))
            return 0f;

        float gT;

        // Explicitly handle top-level number case rather
        // than relying on MExpression.Evaluate to recognize them.
        if (str.TryParseFloat(out gT))
            return gT;

        // Explicitly handle top-level string case rather
        // than relying on MExpression.Evaluate to recognize them.
        speedstr strInner = (speedstr)MEvalContext.GetString(str, null, false);
        // A non-null inner string that parses as a number is returned directly; otherwise its text
        // replaces str and goes to the general evaluator.
        if (!speedstr.IsNull(strInner))
        {
            if (strInner.TryParseFloat(out gT))
                return gT;
            str = strInner;
        }

        gT = MExpression.Evaluate(str);

        return gT;
    }

    float GEvaluate(speedstr str)
    {
        float g = GEvaluateRaw(str);
        // A divisor of 0 means no scaling; otherwise a raw 90 with divisor 4 gives 22.5.
        if (divisor != 0)
            g /= divisor;

        return g;
    }

    public void Init(MData data)
    {
        m_ectx = new MEvalContext(gameObject.name, ScriptRunFlags.None);
        m_ectx.AddNamespace((speedstr)ScriptContext.KEY_SCRIPT_CONTEXT_DATA, data);
    }

    protected override void UpdateTick(float dT)
    {
        if (!m_fInitted)
        {
            m_fInitted = true;
            m_posLocalBase = m_xfm.localPosition;
            m_eulerLocalBase = m_xfm.localEulerAngles;
        }

        if (m_ectx != null)
            MEvalContext.Push(m_ectx);

        if (!string.IsNullOrEmpty(xExpression) || !string.IsNullOrEmpty(yExpression))
        {
            Vector3 posLocal = m_posLocalBase;
            if (!string.IsNullOrEmpty(xExpression))
                posLocal.x += GEvaluate((speedstr)xExpression);
            if (!string.IsNullOrEmpty(yExpression))
                posLocal.y += GEvaluate((speedstr)yExpression);

            m_xfm.localPosition = posLocal;
        }

        if (!string.IsNullOrEmpty(angleExpression))
        {
            // Copied every tick so changes to the field apply on the next tick.
            m_smoothAngle.spring = spring;
            Vector3 eulerLocal = m_eulerLocalBase;
            float angleZ = GEvaluate((speedstr)angleExpression);
            eulerLocal.z += snap ? angleZ : m_smoothAngle.GNext(angleZ, dT);
            m_xfm.localEulerAngles = eulerLocal;
        }

        if (m_ectx != null)
            MEvalContext.Pop();
    }
}
