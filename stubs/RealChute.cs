// Stand-in for the third-party RealChute module, which can't be had here: the types and members
// that src/physicschute/RealChuteReader.cs looks up by reflection, and a plain version of what the
// module does with them. Once armed, each parachute predeploys in air dense enough, opens fully
// below its deployment height, grows its area toward the disc of its diameter over its opening
// time, pulls on the part with that area, and is cut once the vessel is landed and slower than
// the cut speed. Each parachute's state, area and clock are saved with the module.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RealChute
{
    public enum DeploymentStates { NONE, STOWED, PREDEPLOYED, LOWDEPLOYED, DEPLOYED, CUT }

    public class Parachute
    {
        public double currentArea, time;
        public float deployedDiameter = 10f, preDeployedDiameter = 1f;
        /// <summary>Height above the terrain where the parachute opens fully; seconds each opening stage takes.</summary>
        public float deploymentAlt = 700f, preDeploymentSpeed = 2f, deploymentSpeed = 6f;
        public int canopyCount = 1;
        public string material = "Nylon", parachuteName, capName, baseParachuteName;
        public Transform parachute, cap;
        public DeploymentStates DeploymentState { get; set; } = DeploymentStates.STOWED;
    }

    public class RealChuteModule : PartModule
    {
        public List<Parachute> parachutes = new List<Parachute>();
        public float cutSpeed = 0.5f, minAirDensity = 0.04f;
        [KSPField(isPersistant = true)] bool armed;

        /// <summary>Staging: arms every stowed parachute.</summary>
        public void Deploy() { armed = true; }

        void FixedUpdate()
        {
            Vessel v = vessel;
            if (!armed || !v || !part.Rigidbody) return;
            float dt = Time.fixedDeltaTime;
            Vector3 air = -(Vector3)v.srf_velocity;
            foreach (Parachute p in parachutes)
            {
                if (p.DeploymentState == DeploymentStates.STOWED && v.atmDensity >= minAirDensity)
                    p.DeploymentState = DeploymentStates.PREDEPLOYED;
                if (p.DeploymentState == DeploymentStates.PREDEPLOYED && v.heightFromTerrain >= 0 && v.heightFromTerrain <= p.deploymentAlt)
                    p.DeploymentState = DeploymentStates.DEPLOYED;
                if ((p.DeploymentState == DeploymentStates.PREDEPLOYED || p.DeploymentState == DeploymentStates.DEPLOYED) &&
                    v.LandedOrSplashed && air.magnitude < cutSpeed)
                {
                    p.DeploymentState = DeploymentStates.CUT;
                    p.currentArea = 0;
                }
                if (p.DeploymentState != DeploymentStates.PREDEPLOYED && p.DeploymentState != DeploymentStates.DEPLOYED) continue;
                bool full = p.DeploymentState == DeploymentStates.DEPLOYED;
                float diameter = full ? p.deployedDiameter : p.preDeployedDiameter;
                double target = Math.PI * diameter * diameter / 4;
                p.currentArea = Math.Min(target, p.currentArea + target * dt / (full ? p.deploymentSpeed : p.preDeploymentSpeed));
                p.time += dt;
                // Drag in kN with a drag coefficient of 1, along the air flowing past the part.
                Vector3 drag = air * (0.5f * (float)v.atmDensity * air.magnitude * (float)p.currentArea / 1000f);
                part.Rigidbody.AddForceAtPosition(drag, part.transform.position, ForceMode.Force);
            }
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            for (int i = 0; i < parachutes.Count; i++)
                node.SetValue("parachute" + i, parachutes[i].DeploymentState + " " +
                    parachutes[i].currentArea.ToString("R", CultureInfo.InvariantCulture) + " " +
                    parachutes[i].time.ToString("R", CultureInfo.InvariantCulture), true);
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            for (int i = 0; i < parachutes.Count; i++)
            {
                string saved = node.GetValue("parachute" + i);
                if (saved == null) continue;
                string[] words = saved.Split(' ');
                parachutes[i].DeploymentState = (DeploymentStates)Enum.Parse(typeof(DeploymentStates), words[0]);
                parachutes[i].currentArea = double.Parse(words[1], CultureInfo.InvariantCulture);
                parachutes[i].time = double.Parse(words[2], CultureInfo.InvariantCulture);
            }
        }
    }
}
