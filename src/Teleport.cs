/*
 * Teleport.Move puts a player on a point and reports whether it got there. It returns true once
 * either the motor or the transform has taken the new position. It returns false only if an
 * exception escapes, and then logs the root message.
 */
using System;
using Il2CppKinematicCharacterController;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using UnityEngine;

namespace MegaBugFixes
{
    // Moves a player through its character motor when it has one, with its velocity cleared either side of the move.
    public static class Teleport
    {
        public static bool Move(FFPlayer me, Vector3 dest)
        {
            try
            {
                KinematicCharacterMotor motor = null;
                // A throwing Motor getter is caught on its own, so the move falls back to the
                // transform instead of failing.
                try { motor = me.Motor; } catch { }

                if (motor != null)
                {
                    try { motor.BaseVelocity = Vector3.zero; } catch { }
                    motor.SetPosition(dest, true);
                    try { motor.BaseVelocity = Vector3.zero; } catch { }
                    return true;
                }

                me.transform.position = dest;
                return true;
            }
            catch (Exception e)
            {
                Core.Log("Teleport failed: " + e.GetBaseException().Message);
                return false;
            }
        }
    }
}
