// Stand-in for the game that hosts the plug-in: its units, blueprints, services and content
// database, with blank, inactive unit templates in place of the game's own.
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue
    }

    public class Unit : MonoBehaviour
    {
        public enum UnitType
        {
            Ground,
            AirUnit
        }

        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public Stitcher.TransformCatalog.RigType RigType;
        public UnitType unitType;
        public Team Team;

        // No health bar is drawn here.
        public void SetHealthBarActive(bool active)
        {
        }
    }

    public class DataHandler : MonoBehaviour
    {
        public bool Dead;
        public float health;
        public float immunityForSeconds;
        public Rigidbody mainRig;
        public HealthHandler healthHandler;
    }

    public class HealthHandler : MonoBehaviour
    {
        public void Die(Unit damager)
        {
            GetComponent<Unit>().data.Dead = true;
        }
    }

    public class UnitBlueprint : ScriptableObject
    {
        public string Name;
        public GameObject UnitBase;
        public float health;
        public UnitBlueprint Mount;
        public GameObject LeftWeapon;
        public GameObject RightWeapon;
        public bool holdinigWithTwoHands;
        public bool excludeFromWinCondition;
        public GameObject[] objectsToSpawnAsChildren;
        public GameObject[] m_props;
        public float minSizeRandom = 1f;
        public float maxSizeRandom = 1f;

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float size)
        {
            GameObject spawned = Object.Instantiate(UnitBase);
            spawned.transform.position = position;
            spawned.transform.rotation = rotation;
            Unit unit = spawned.GetComponent<Unit>();
            unit.unitBlueprint = this;
            unit.Team = team;
            unit.data.health = health;
            spawned.SetActive(true);
            return new[] { spawned };
        }
    }

    public class Stitcher
    {
        public class TransformCatalog
        {
            public enum RigType
            {
                Human,
                Mammoth
            }
        }
    }

    public class GooglyEye : MonoBehaviour
    {
        public enum EyeState
        {
            Open,
            WidePupil
        }

        public EyeState currentState;

        public void SetState(EyeState state)
        {
            currentState = state;
        }
    }

    public class SinkOnDeath : MonoBehaviour
    {
        public float time;
    }

    public class KillAfterSeconds : MonoBehaviour
    {
        public float seconds;
    }

    public class IceGiant : MonoBehaviour
    {
    }

    public class SetParent : MonoBehaviour
    {
    }

    public class Head : MonoBehaviour
    {
    }

    public class EyeSpawner : MonoBehaviour
    {
    }

    public class PlacementSpawnEffects : MonoBehaviour
    {
    }
}

namespace TABS
{
    public interface ISaveLoaderService
    {
    }

    public class SaveLoaderService : MonoBehaviour, ISaveLoaderService
    {
    }

    // The game's services sit beside it as components once the game has started; there is none
    // to ask before that.
    public class ServiceLocator : MonoBehaviour
    {
        public static T GetService<T>() where T : class
        {
            return FindObjectOfType<ServiceLocator>().GetComponent<T>();
        }
    }
}

namespace DM
{
    using Landfall.TABS;

    public class ContentDatabase
    {
        static ContentDatabase instance;
        public LandfallContentDatabase LandfallContentDatabase;

        public static ContentDatabase Instance()
        {
            // The templates are engine objects: once they are gone, a new game loads them again.
            if (instance == null || !instance.LandfallContentDatabase.UnitBases[0])
            {
                instance = new ContentDatabase { LandfallContentDatabase = new LandfallContentDatabase() };
            }
            return instance;
        }
    }

    public class LandfallContentDatabase
    {
        public GameObject[] UnitBases;

        public LandfallContentDatabase()
        {
            GameObject stiffy = UnitBase("Stiffy", "M_Head", "M_Torso", "M_Arm", "M_Leg");
            GameObject head = stiffy.GetComponentInChildren<SetParent>().gameObject;
            head.AddComponent<EyeSpawner>();
            Part(head, "Eye").AddComponent<GooglyEye>();
            Part(stiffy, "SpawnEffects").AddComponent<PlacementSpawnEffects>();

            GameObject mammoth = UnitBase("Mammoth", "M_Head", "M_Leg");
            mammoth.GetComponent<Unit>().RigType = Stitcher.TransformCatalog.RigType.Mammoth;
            Part(mammoth, "Tusk").AddComponent<SetParent>();
            Part(mammoth, "BeteHead").AddComponent<Head>();

            GameObject iceGiant = UnitBase("IceGiant", "M_Head", "M_Torso");
            iceGiant.AddComponent<IceGiant>();

            GameObject airUnit = UnitBase("AirUnit", "M_Head", "M_Wing");
            airUnit.GetComponent<Unit>().unitType = Unit.UnitType.AirUnit;

            UnitBases = new[] { stiffy, mammoth, iceGiant, airUnit };
        }

        // An inactive unit with each limb on a jointed bone; its own blueprint names no unit base.
        static GameObject UnitBase(string name, params string[] limbs)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            Unit unit = root.AddComponent<Unit>();
            unit.unitBlueprint = new UnitBlueprint { Name = name, health = 100f };
            unit.data = root.AddComponent<DataHandler>();
            unit.data.healthHandler = root.AddComponent<HealthHandler>();
            unit.data.mainRig = root.AddComponent<Rigidbody>();
            foreach (string limb in limbs)
            {
                GameObject bone = Part(root, limb.Substring(2) + "Bone");
                bone.AddComponent<ConfigurableJoint>();
                Part(bone, limb).AddComponent<SetParent>();
            }
            return root;
        }

        static GameObject Part(GameObject parent, string name)
        {
            var part = new GameObject(name);
            part.transform.parent = parent.transform;
            return part;
        }
    }
}
