/*
 * Coroutine that watches, inside a dungeon, for the second player being left stranded below the
 * leader and moves them beside the leader with state and knocked-out flag reset. A static flag
 * keeps only one copy running at a time, and the finally block clears it so the guard can start
 * again. After a 1.8 second delay it polls for about 3 seconds and stops after the first
 * correction or when the location stops being a dungeon.
 */
using System.Collections;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        private static IEnumerator EnsureP2DungeonEntranceNotStuckRoutine()
        {
            if (_p2EntranceGuardRunning)
            {
                yield break;
            }
            _p2EntranceGuardRunning = true;
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location))
                {
                    yield break;
                }
                yield return new WaitForSeconds(1.8f);
                // waited advances by the same interval that is yielded at the end of each pass, so
                // the loop makes roughly 3 / DelayedReviveRespawnPollInterval checks.
                for (float waited = 0f; waited < 3f; waited += DelayedReviveRespawnPollInterval)
                {
                    if (!GameManager.IsDungeon(PlayerFarming.Location))
                    {
                        break;
                    }
                    PlayerFarming leader = PlayerFarming.Instance;
                    // Slot 1 is the playerID of the second player; FindActivePlayerBySlot skips
                    // lamb players and inactive objects.
                    PlayerFarming p2 = FindActivePlayerBySlot(1);
                    if (leader != null && p2 != null && leader.gameObject != null && p2.gameObject != null && leader.gameObject.activeInHierarchy && p2.gameObject.activeInHierarchy)
                    {
                        Vector3 delta = p2.transform.position - leader.transform.position;
                        float distance = delta.magnitude;
                        // Example: delta (0, -3.5) has dy -3.5 below -2.8, |dx| 0 under 4.5 and
                        // distance 3.5 over 3.2, so it counts as below; delta (1, -3) fails
                        // because its distance is about 3.16.
                        bool belowLeader = delta.y < -2.8f && Mathf.Abs(delta.x) < 4.5f && distance > 3.2f;
                        bool stuckByState = false;
                        bool falseDowned = IsFalseKnockedOutState(p2);
                        try
                        {
                            if (p2.state != null)
                            {
                                StateMachine.State state = p2.state.CURRENT_STATE;
                                // A locked state machine or any of these states marks the player
                                // as stuck mid-action; an exception while reading leaves
                                // stuckByState false.
                                stuckByState = p2.state.LockStateChanges || state == StateMachine.State.ClearRubble || state == StateMachine.State.CustomAction1 || state == StateMachine.State.CoopJumpingOutOfLevel || state == StateMachine.State.Caught;
                            }
                        }
                        catch
                        {
                        }
                        if (belowLeader && (stuckByState || falseDowned))
                        {
                            // Places P2 1.25 units right of and 0.1 below the leader.
                            Vector3 nearLeader = leader.transform.position + new Vector3(1.25f, -0.1f, 0f);
                            p2.transform.position = nearLeader;
                            try
                            {
                                if (p2.state != null)
                                {
                                    // Clears the lock and sets Idle together so neither a locked
                                    // nor a busy state survives the move.
                                    p2.state.LockStateChanges = false;
                                    p2.state.CURRENT_STATE = StateMachine.State.Idle;
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // HP is topped up to 2 only when it has run out, so a player with
                                // health left keeps their value.
                                if (p2.health != null && p2.health.CurrentHP <= 0f)
                                {
                                    p2.health.HP = 2f;
                                }
                            }
                            catch
                            {
                            }
                            p2.IsKnockedOut = false;
                            Plugin.Log.LogWarning(string.Format("[MP] P2 entrance unstuck applied (dy={0:0.00}, dist={1:0.00}, stateLocked={2}, falseDowned={3})", delta.y, distance, stuckByState, falseDowned));
                            // One correction per run; the finally block then releases the guard
                            // flag.
                            break;
                        }
                    }
                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }
            }
            finally
            {
                _p2EntranceGuardRunning = false;
            }
        }
    }
}
