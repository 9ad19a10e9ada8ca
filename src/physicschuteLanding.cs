/*
 * Once per physics step, spreads one landing braking force across every registered chute on a
 * single vessel. It drops members that are destroyed or have moved to another vessel, and sums
 * their landing capacities. It also forms a capacity-weighted touchdown target speed. DescentFlare
 * turns height, sink rate, gravity and capacity per unit mass into an impulse, which is scaled by
 * mass and shared out per member. When the scene, vessel or member list is not ready, the flare is
 * still ticked, with zero inputs and its active flag false.
 */
using System.Collections.Generic;
using UnityEngine;
using physicschute;

[DefaultExecutionOrder(6000)]
public sealed class physicschuteLanding : MonoBehaviour
{
    internal Vessel vessel;
    private readonly List<physicschuteChute> members = new List<physicschuteChute>(4);
    private readonly DescentFlare flare = new DescentFlare();

    internal void Register(physicschuteChute chute)
    {
        if (!members.Contains(chute)) members.Add(chute);
    }

    internal void Unregister(physicschuteChute chute)
    {
        members.Remove(chute);
    }

    internal static float Height(Vessel v)
    {
        // -1 means unknown height; FixedUpdate then passes false as the flare's active flag
        // because height is below zero.
        if (!v || !v.mainBody) return -1f;
        return LandingAltitude.Resolve(
            v.altitude, v.terrainAltitude, v.heightFromTerrain,
            v.mainBody.ocean, v.LandedOrSplashed);
    }

    private void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !vessel || vessel.packed ||
            !vessel.mainBody || members.Count == 0)
        {
            flare.Tick(0.02f, 0f, 0f, 0f, 0f, false, 2f);
            return;
        }

        float dt = Time.fixedDeltaTime;
        float height = Height(vessel);
        Vector3 up = vessel.upAxis;
        // Positive while descending, because the surface velocity along up is negated.
        float vz = -Vector3.Dot(vessel.srf_velocity, up);
        float geeMagnitude = ((Vector3)FlightGlobals.getGeeForceAtPosition(vessel.CoM)).magnitude;
        float mass = vessel.GetTotalMass();
        float total = 0f, targetImpulse = 0f;
        // Walks backwards so that RemoveAt does not skip the member that shifts into the freed
        // slot.
        for (var i = members.Count - 1; i >= 0; i--)
        {
            var member = members[i];
            if (!member || member.vessel != vessel)
            {
                members.RemoveAt(i);
                continue;
            }
            float cap = member.LandingCapacity;
            float target = member.touchdownSpeed;
            // Targets outside [1, 3] count as 2. With caps 2 and 1 and targets 1.5 and 5, the sum
            // is 2·1.5 + 1·2 = 5 over a total of 3, so the target is about 1.67.
            total += cap; targetImpulse += cap * (target >= 1f && target <= 3f ? target : 2f);
        }

        float totalTarget = total > 0f ? targetImpulse / total : 2f;
        float impulse = flare.Tick(dt, height, vz, geeMagnitude, mass > 0f ? total / mass : 0f,
                                   total > 0f && height >= 0f, totalTarget);
        // The negated comparisons also reject a NaN impulse or total.
        if (!(impulse > 0f) || !(total > 0f)) return;
        for (var i = 0; i < members.Count; i++)
        {
            var member = members[i];
            float share = DescentFlare.Share(impulse * mass, member.LandingCapacity, total);
            if (share > 0f) member.AddLandingForce(up * share);
        }
    }
}
