// Stand-in for the third-party RealChute module, which can't be had here: the types and members
// that src/physicschute/RealChute039.cs looks up by reflection, and no more.
using System.Collections.Generic;
using UnityEngine;

namespace RealChute
{
    public enum DeploymentStates { NONE, STOWED, PREDEPLOYED, LOWDEPLOYED, DEPLOYED, CUT }

    public class Parachute
    {
        public double currentArea, time;
        public float deployedDiameter = 10f, preDeployedDiameter = 1f;
        public int canopyCount = 1;
        public string material = "Nylon", parachuteName, capName, baseParachuteName;
        public Transform parachute, cap;
        public DeploymentStates DeploymentState { get; set; } = DeploymentStates.STOWED;
    }

    public class RealChuteModule : PartModule
    {
        public List<Parachute> parachutes = new List<Parachute>();
    }
}
