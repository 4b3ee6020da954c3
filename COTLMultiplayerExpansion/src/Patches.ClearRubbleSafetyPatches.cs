/*
 * Recovery helpers for the rubble-clearing and player-work coroutines. The owning interaction and
 * the acting player are read out of a coroutine's state machine object by reflection. Players that
 * no longer appear in PlayerFarming.players are dropped from the interaction's activating list. A
 * stuck player is returned to Idle before OnCrownReturn is raised. The shown helpers return
 * quietly on null input, and the recovery methods swallow any exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        private static void PruneClearRubbleActivatingPlayers(Interaction_PlayerClearRubble interaction)
        {
            if (interaction == null || _clearRubbleActivatingPlayersField == null)
            {
                return;
            }
            if (!(_clearRubbleActivatingPlayersField.GetValue(interaction) is List<PlayerFarming> list) || list.Count == 0)
            {
                return;
            }
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet;
            // null entries and players with a negative list index are removed.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                PlayerFarming player = list[i];
                if (player == null || GetPlayerListIndex(player) < 0)
                {
                    list.RemoveAt(i);
                }
            }
        }

        private static int GetPlayerListIndex(PlayerFarming player)
        {
            if (player == null || PlayerFarming.players == null)
            {
                // -1 means "not present", matching the negative test used when pruning.
                return -1;
            }
            return GetClearRubblePlayerIndex(PlayerFarming.players, player);
        }

        private static Interaction_PlayerClearRubble ResolveClearRubbleFromStateMachine(object stateMachine)
        {
            return ResolveCoroutineOwner(stateMachine) as Interaction_PlayerClearRubble;
        }

        private static PlayerFarming ResolveClearRubblePlayerFromStateMachine(object stateMachine)
        {
            return ResolveCoroutinePlayer(stateMachine);
        }

        private static object ResolveCoroutineOwner(object stateMachine)
        {
            if (stateMachine == null)
            {
                return null;
            }
            // Reads the iterator's field holding the enclosing instance by its fixed name; a state
            // machine without that field, or any other object, yields null.
            return stateMachine.GetType().GetField("<>4__this", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(stateMachine);
        }

        private static PlayerFarming ResolveCoroutinePlayer(object stateMachine)
        {
            if (stateMachine == null)
            {
                return null;
            }
            // The captured field must be named player; a missing field or a value that is not a
            // PlayerFarming gives null.
            return stateMachine.GetType().GetField("player", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(stateMachine) as PlayerFarming;
        }

        private static void RecoverClearRubblePlayer(PlayerFarming player)
        {
            if (player != null)
            {
                try
                {
                    // Only CustomAction1 is reset, so any other state is kept; OnCrownReturn is
                    // raised either way.
                    if (player.state != null && player.state.CURRENT_STATE == StateMachine.State.CustomAction1)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                    player.OnCrownReturn?.Invoke();
                }
                catch
                {
                }
            }
        }

        private static void RecoverPlayerWorkPlayer(PlayerFarming player)
        {
            if (player != null)
            {
                try
                {
                    // Unlike the rubble recovery, Caught is also treated as stuck here.
                    if (player.state != null && (player.state.CURRENT_STATE == StateMachine.State.CustomAction1 || player.state.CURRENT_STATE == StateMachine.State.Caught))
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                    player.OnCrownReturn?.Invoke();
                }
                catch
                {
                }
            }
        }
    }
}
