// Stand-in for the ad service (not rebuilt): no ad is shown and no reward granted unless the host
// sets an ad config for a place or a pending reward.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AD
{
    public class ADReward
    {
        public string BonusID;
        public int Coins;
    }

    public class ADManager
    {
        public static ADManager instance = new ADManager();

        /// <summary>
        /// Places that have an ad config; set by the host.
        /// </summary>
        public readonly List<string> configs = new List<string>();

        /// <summary>
        /// The reward that the next CheckReward grants; set by the host.
        /// </summary>
        public ADReward pendingReward;

        public bool HasNextConfig(string place)
        {
            return configs.Contains(place);
        }

        public void CheckReward(Action<bool, ADReward> onComplete)
        {
            ADReward reward = pendingReward;
            pendingReward = null;
            onComplete(reward != null, reward);
        }
    }

    /// <summary>
    /// Counts its clicks and loads instead of opening or loading an ad.
    /// </summary>
    public class ADBanner : MonoBehaviour
    {
        public bool IsLogin;
        public bool IsStatic;
        public int clicks;
        public int loads;

        public void OnClick()
        {
            clicks++;
            Debug.Log("ADBanner: click");
        }

        public void LoadBanner()
        {
            loads++;
            Debug.Log("ADBanner: load");
        }
    }
}
