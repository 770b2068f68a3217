/*
 * Each frame, activates target exactly when condition evaluates non-zero; an empty condition or
 * missing target leaves target untouched.
 */
using UnityEngine;

public class PropVisible : PropAnimating
{
    public string condition;
    public GameObject target;

    protected override void UpdateFrame(float dT)
    {
        if (string.IsNullOrEmpty(condition) || target == null)
            return;

        float val = MExpression.Evaluate((speedstr)condition);
        target.SetActive(val != 0);
    }
}
