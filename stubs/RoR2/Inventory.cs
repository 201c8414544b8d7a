// Stand-in for the game's inventory, character master and player master controller (RoR2), which can't be had here.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class Inventory : MonoBehaviour
    {
        // Equipment charges: one more becomes ready each time the refresh finds the recharge due (in fixed time).
        public int equipmentCharges;
        public int maxEquipmentCharges = 1;
        public float equipmentRechargeSeconds;
        public float equipmentChargeReadyTime;

        private void FixedUpdate() => MyFixedUpdate(Time.fixedDeltaTime);

        // Every physics step recomputes the inventory's state.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MyFixedUpdate(float deltaTime)
        {
            RefreshInventoryStateServer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshInventoryStateServer()
        {
            if (equipmentCharges >= maxEquipmentCharges || Time.fixedTime < equipmentChargeReadyTime) return;
            equipmentCharges++;
            equipmentChargeReadyTime = Time.fixedTime + equipmentRechargeSeconds;
        }
    }

    public partial class CharacterMaster : MonoBehaviour
    {
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
    }
}
