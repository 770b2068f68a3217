using UnityEngine;

/// <summary>
/// Pushes the startup state and hands over to the game manager once it completes.
/// </summary>
public class Bootstraps : MonoBehaviour
{
    public int autoSaveIntervalSeconds = 300;

    /// <summary>
    /// Pushing the startup state in Awake means it is in place before the first Update ticks the
    /// state machine.
    /// </summary>
    private void Awake()
    {
        GameStateMachine.Push(new StartupState(OnStartupComplete));
    }

    private void Update()
    {
        GameStateMachine.OnUpdate();
    }

    private void OnStartupComplete()
    {
        if (SWOLE.instance == null)
        {
            Debug.LogError("Bootstrap failed: no instance of SWOLE was found.");
            Application.Quit();
            return;
        }

        // Assigned before handing over, so the interval is already set when SWOLE runs its own
        // startup step.
        SWOLE.instance.autoSaveInterval = autoSaveIntervalSeconds;

        SWOLE.instance.OnStartupComplete();

        // Destroying this object also ends its Update, so the state machine is no longer ticked
        // from here.
        Destroy(this.gameObject);
    }
}
