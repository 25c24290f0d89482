/*
 * Watches Unity's log stream for NavMesh agent placement failures and, for each burst of them,
 * reports enabled agents on active objects that are not on the NavMesh. The first matching message
 * opens a ten-second real-time window, keeps its stack trace and starts counting later matches.
 * The next Update logs that trace with an early scan, and when the window expires a second scan
 * reports the burst total. Nothing is written unless Log is assigned, and agents are only read.
 */
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes
{
    // Correlates failed NavMesh agent placement warnings with later active
    // agents that are still off-mesh. This is diagnostic only and never warps or reparents.
    public sealed class NavigationDiagnostics : MonoBehaviour
    {
        public ManualLogSource Log;
        private bool pending;
        private bool earlyPending;
        private string origin;
        private float due;
        private int warnings;

        private void OnEnable()
        {
            UnityEngine.Application.logMessageReceived += OnMessage;
        }

        private void OnDisable()
        {
            UnityEngine.Application.logMessageReceived -= OnMessage;
            // Clearing state here drops any open window, so a re-enabled component starts a fresh
            // burst.
            pending = false; earlyPending = false; warnings = 0; origin = null;
        }

        private void OnMessage(string message, string trace, LogType type)
        {
            if (message == null || !message.StartsWith(
                "Failed to create agent because it is not close enough to the NavMesh",
                System.StringComparison.Ordinal)) return;

            warnings++;
            // While a window is open, later warnings only raise the count; their traces are not
            // kept.
            if (pending) return;
            pending = true;
            earlyPending = true;
            // Real time keeps the window running even when the time scale is zero.
            due = Time.realtimeSinceStartup + 10f;
            // The trace is cut to at most 2400 characters to bound the log line.
            origin = string.IsNullOrEmpty(trace) ? "No stack trace supplied by Unity." :
                trace.Substring(0, System.Math.Min(trace.Length, 2400));
        }

        private void Update()
        {
            if (earlyPending)
            {
                // Cleared even when Log is null, so the early report happens at most once per
                // window and the stored trace is released.
                earlyPending = false;
                if (Log != null)
                {
                    Log.LogInfo("Navigation warning origin: " + origin);
                    Report(warnings, true);
                }
                origin = null;
            }
            if (!pending || Time.realtimeSinceStartup < due) return;
            pending = false;
            // The count resets whether or not Log is set, so a missing logger does not carry
            // counts into the next window.
            int burst = warnings; warnings = 0;
            if (Log == null) return;
            Report(burst, false);
        }

        private void Report(int count, bool early)
        {
            try
            {
                int sampled = 0;
                foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>())
                {
                    if (!agent || !agent.enabled ||
                        !agent.gameObject.activeInHierarchy || agent.isOnNavMesh) continue;
                    sampled++;
                    // Only the first 12 off-mesh agents are logged, but sampled keeps counting so
                    // the summary gives the full number.
                    if (sampled > 12) continue;
                    Vector3 p = agent.transform.position;
                    string path = agent.name;
                    // Walks up to the root, prefixing each parent, e.g. Root/Group/Guard.
                    for (Transform t = agent.transform.parent; t != null; t = t.parent)
                        path = t.name + "/" + path;
                    Log.LogWarning((early ? "Early navigation candidate: " : "Navigation check: ")
                        + agent.gameObject.scene.name + " / " + path + " at "
                        + p.x.ToString("F2", CultureInfo.InvariantCulture) + ", " +
                        p.y.ToString("F2", CultureInfo.InvariantCulture) + ", " +
                        p.z.ToString("F2", CultureInfo.InvariantCulture)
                        + (early
                            ? " is off the NavMesh on the next update. This may be temporary; its connection to the warning is not established."
                            : " is still off the NavMesh."));
                }
                Log.LogInfo((early
                    ? "Early navigation check after "
                    : "Navigation check after ") + count + " placement warnings: "
                    + sampled + " active agents still off the NavMesh. No agents were changed.");
            }
            catch (System.Exception ex)
            { Log.LogWarning("Navigation diagnostic could not finish: " + ex); }
        }
    }
}
