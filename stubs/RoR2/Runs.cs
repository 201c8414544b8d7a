// Stand-in for the game's run state (RoR2.Run, SceneCatalog, SceneDef, NetworkUser, TeamComponent), which can't be
// had here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    // The run in progress, from its start to its end; its stopwatch counts the run's fixed time.
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount;
        private float runStopwatch;

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }
        private void FixedUpdate() => runStopwatch += Time.fixedDeltaTime;
        public float GetRunStopwatch() => runStopwatch;
    }

    public partial class SceneDef : Object
    {
        public string cachedName;
    }

    public static partial class SceneCatalog
    {
        // Set as each stage's scene loads.
        public static SceneDef mostRecentSceneDef { get; set; }
    }

    // One per player in the game, while it exists.
    public partial class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    // A body's team; each enabled one is listed under its team.
    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> teamMembers = new Dictionary<TeamIndex, List<TeamComponent>>();
        private TeamIndex team = TeamIndex.None;
        private List<TeamComponent> listedIn;

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                team = value;
                if (listedIn == null) return;
                listedIn.Remove(this);
                (listedIn = Members(value)).Add(this);
            }
        }

        private static List<TeamComponent> Members(TeamIndex teamIndex)
        {
            if (!teamMembers.TryGetValue(teamIndex, out var list)) teamMembers[teamIndex] = list = new List<TeamComponent>();
            return list;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => Members(teamIndex).AsReadOnly();

        private void OnEnable() => (listedIn = Members(team)).Add(this);
        private void OnDisable() { listedIn?.Remove(this); listedIn = null; }
    }
}
