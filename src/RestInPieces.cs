/*
 * Waits for the game's services, starts the SLMA loader and content database, applies Harmony
 * patches, then attaches a GoreMechanic to every loaded GameObject that has a Unit. GoreMechanic
 * polls its unit's death flag. On the first death it spawns one stripped copy of the unit for each
 * child part whose name contains "M_", shrinks all other parts in that copy to zero, and destroys
 * the original. Each copy gets NoHP, SinkOnDeath and KillAfterSeconds, so it dies at once and
 * sinks away. Ice giants and units whose blueprint name contains "RAPTOR" are skipped, and mammoth
 * rigs use a variant.
 */
using BepInEx;
using UnityEngine;
using System;
using System.Linq;
using Landfall.TABS;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using Functions;
using BepInEx.Configuration;
using SLMA;
using DM;
using TABS;

namespace RestInPieces
{
    [BepInPlugin("CaltaRia.RestInPieces", "RestInPieces", "1.0.3")]

    internal class Loader : BaseUnityPlugin
    {
        void Awake()
        {
            // The coroutine is started by its name string, so renaming Call stops loading with no
            // compile error.
            StartCoroutine("Call");
        }

        IEnumerator Call()
        {
            // The locator must exist before the static GetService lookup on the next line is
            // polled.
            yield return new WaitUntil(() => FindObjectOfType<ServiceLocator>() != null);
            yield return new WaitUntil(() => ServiceLocator.GetService<ISaveLoaderService>() != null);

            Debug.Log("Loading RestInPieces...");
            // GoreMechanic.Start reads SLMALoader.SDic, so the loader is created here before any
            // unit gets that component.
            SLMALoader.GetInstance();
            _ = DM.ContentDatabase.Instance().LandfallContentDatabase;
            var harmony = new Harmony("RestInPieces");
            harmony.PatchAll();
            // FindObjectsOfTypeAll also returns prefabs and inactive assets, so unit prefabs
            // receive the component too, and anything spawned from them carries a GoreMechanic.
            GameObject[] gameObjects = Resources.FindObjectsOfTypeAll<GameObject>();

            for (int i = 0; i < gameObjects.Length; ++i)
            {
                if (gameObjects[i].GetComponent<Landfall.TABS.Unit>())
                {
                    gameObjects[i].AddComponent<GoreMechanic>();
                }
            }
            Debug.Log("Loaded RestInPieces Successfully!");
        }
    }
}

namespace Functions
{
    public class GoreMechanic : MonoBehaviour
    {
        /// <summary>
        /// Resolved in Start from the hierarchy root, so the component works on any child of the
        /// unit.
        /// </summary>
        public Unit unit;
        /// <summary>
        /// Latches the first death so BodyExplodes runs once, even though Dead stays true on later
        /// frames.
        /// </summary>
        private bool hasDied;
        public UnitBlueprint unitBlueprint;
        public bool isIceGiant;

        public void Start()
        {
            unit = transform.root.GetComponentInChildren<Unit>();
            unitBlueprint = unit.unitBlueprint;
            if (unit.GetComponentInChildren<IceGiant>())
            {
                isIceGiant = true;
            }

            // Blueprints without a base fall back to the "Stiffy" entry of the SLMA "bases" table,
            // because the copies spawned later reuse this base.
            if (unitBlueprint.UnitBase == null)
            {
                unitBlueprint.UnitBase = (GameObject)SLMALoader.SDic["bases"]["Stiffy"];
                Debug.Log("Detected initial null unit base, adding " + unitBlueprint.UnitBase.name + " as database.");
            }
        }

        public void Update()
        {
            if (unit.data.Dead && !hasDied)
            {
                hasDied = true;
                BodyExplodes();
            }
        }

        public void BodyExplodes()
        {
            // Humanoid, ground, non-excluded units take the general path. Air units fail this
            // test, do nothing in the else branch, and keep their original body.
            if (!isIceGiant && !unitBlueprint.Name.Contains("RAPTOR")  && unit.RigType != Stitcher.TransformCatalog.RigType.Mammoth && unit.unitType != Unit.UnitType.AirUnit)
            {
                foreach (SetParent setParent in unit.GetComponentsInChildren<SetParent>())
                {
                    if (setParent.gameObject.name.Contains("M_"))
                    {
                        SpawnBodyPart(setParent.gameObject.name);
                    }
                }
                // Runs after every part copy has been spawned, because the spawns read this unit's
                // main rig position and rotation.
                Object.Destroy(unit.gameObject);
            }
            else
            {
                if (isIceGiant || unitBlueprint.Name.Contains("RAPTOR"))
                {
                    return;
                }
                if (unit.RigType == Stitcher.TransformCatalog.RigType.Mammoth)
                {
                    foreach (SetParent setParent in unit.GetComponentsInChildren<SetParent>())
                    {
                        if (setParent.gameObject.name.Contains("M_"))
                        {
                            SpawnBodyPartMammoth(setParent.gameObject.name);
                        }
                    }
                    Object.Destroy(unit.gameObject);
                }
            }
        }

        /// <summary>
        /// exclusion is the name of the one part that stays visible in this copy. The match is by
        /// substring, so other parts whose names contain it also stay.
        /// </summary>
        void SpawnBodyPart(string exclusion)
        {
            if (unitBlueprint)
            {
                // Works on a clone so that zeroing health and removing mount, weapons and props
                // never changes the blueprint that living units use.
                UnitBlueprint blueprint = Object.Instantiate(unitBlueprint);
                blueprint.health = 0f;
                blueprint.Mount = null;
                blueprint.LeftWeapon = null;
                blueprint.RightWeapon = null;
                blueprint.holdinigWithTwoHands = false;
                blueprint.excludeFromWinCondition = true;
                blueprint.objectsToSpawnAsChildren = null;
                if (blueprint.UnitBase == null)
                {
                    blueprint.UnitBase = unitBlueprint.UnitBase;
                    Debug.Log("Detected null unit base, adding " + unitBlueprint.UnitBase.name + " as database.");
                }
                blueprint.m_props = unitBlueprint.m_props;

                if (unit)
                {
                    // Spawns at the dead unit's main rig pose, on its team, with a fresh random
                    // size inside the blueprint's own range.
                    GameObject[] spawnedUnits = blueprint.Spawn(unit.data.mainRig.position, unit.data.mainRig.rotation, unit.Team, Random.Range(blueprint.minSizeRandom, blueprint.maxSizeRandom));
                    foreach (GameObject gameObject in spawnedUnits)
                    {
                        gameObject.AddComponent<NoHP>();
                        gameObject.AddComponent<SinkOnDeath>().time = 1f;
                        // The copy is killed after 0.1 seconds, and SinkOnDeath then sinks it over
                        // 1 second.
                        gameObject.AddComponent<KillAfterSeconds>().seconds = 0.1f;
                        foreach (EyeSpawner eyeSpawner in gameObject.GetComponentsInChildren<EyeSpawner>())
                        {
                            Object.Destroy(eyeSpawner);
                        }
                        foreach (GooglyEye googlyEye in gameObject.GetComponentsInChildren<GooglyEye>())
                        {
                            googlyEye.SetState(GooglyEye.EyeState.WidePupil);
                        }
                        foreach (SetParent setParent in gameObject.GetComponentsInChildren<SetParent>())
                        {
                            // For example, with exclusion "M_Head" every part except those whose
                            // name contains "M_Head" is scaled to zero, so only the head remains.
                            if (!setParent.gameObject.name.Contains(exclusion))
                            {
                                setParent.gameObject.transform.localScale *= 0f;
                                // A part attached through a ConfigurableJoint also has its jointed
                                // parent collapsed, so no empty limb segment is left.
                                if (setParent.transform.parent.gameObject.TryGetComponent<ConfigurableJoint>(out _))
                                {
                                    setParent.transform.parent.gameObject.transform.localScale *= 0f;
                                }
                            }
                        }
                        // The copy inherits a GoreMechanic from the prefab. Removing it stops the
                        // copy's own death from exploding it again, which would repeat without
                        // end.
                        GoreMechanic goreMechanic = gameObject.GetComponentInChildren<GoreMechanic>();
                        if (goreMechanic)
                        {
                            Object.Destroy(goreMechanic);
                        }
                        PlacementSpawnEffects placementSpawnEffects = gameObject.GetComponentInChildren<PlacementSpawnEffects>();
                        if (placementSpawnEffects)
                        {
                            placementSpawnEffects.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as SpawnBodyPart, except that only "M_" parts are hidden, so other mammoth pieces
        /// stay visible, and "Bete" heads are hidden unless the kept part is "M_Head".
        /// </summary>
        void SpawnBodyPartMammoth(string exclusion)
        {
            if (unitBlueprint)
            {
                UnitBlueprint blueprint = Object.Instantiate(unitBlueprint);
                blueprint.health = 0f;
                blueprint.Mount = null;
                blueprint.LeftWeapon = null;
                blueprint.RightWeapon = null;
                blueprint.holdinigWithTwoHands = false;
                blueprint.excludeFromWinCondition = true;
                blueprint.objectsToSpawnAsChildren = null;
                if (blueprint.UnitBase == null)
                {
                    blueprint.UnitBase = unitBlueprint.UnitBase;
                    Debug.Log("Detected null unit base, adding " + unitBlueprint.UnitBase.name + " as database.");
                }
                blueprint.m_props = unitBlueprint.m_props;

                if (unit)
                {
                    GameObject[] spawnedUnits = blueprint.Spawn(unit.data.mainRig.position, unit.data.mainRig.rotation, unit.Team, Random.Range(blueprint.minSizeRandom, blueprint.maxSizeRandom));
                    foreach (GameObject gameObject in spawnedUnits)
                    {
                        gameObject.AddComponent<NoHP>();
                        gameObject.AddComponent<SinkOnDeath>().time = 1f;
                        gameObject.AddComponent<KillAfterSeconds>().seconds = 0.1f;
                        foreach (EyeSpawner eyeSpawner in gameObject.GetComponentsInChildren<EyeSpawner>())
                        {
                            Object.Destroy(eyeSpawner);
                        }
                        foreach (GooglyEye googlyEye in gameObject.GetComponentsInChildren<GooglyEye>())
                        {
                            googlyEye.SetState(GooglyEye.EyeState.WidePupil);
                        }
                        foreach (SetParent setParent in gameObject.GetComponentsInChildren<SetParent>())
                        {
                            if (setParent.gameObject.name.Contains("M_") && !setParent.gameObject.name.Contains(exclusion))
                            {
                                setParent.gameObject.transform.localScale *= 0f;
                                if (setParent.transform.parent.gameObject.TryGetComponent<ConfigurableJoint>(out _))
                                {
                                    setParent.transform.parent.gameObject.transform.localScale *= 0f;
                                }
                            }
                        }
                        GoreMechanic goreMechanic = gameObject.GetComponentInChildren<GoreMechanic>();
                        if (goreMechanic)
                        {
                            Object.Destroy(goreMechanic);
                        }
                        PlacementSpawnEffects placementSpawnEffects = gameObject.GetComponentInChildren<PlacementSpawnEffects>();
                        if (placementSpawnEffects)
                        {
                            placementSpawnEffects.gameObject.SetActive(false);
                        }
                        // Only the copy that keeps "M_Head" shows the mammoth's "Bete" head
                        // objects. Every other copy scales them to zero.
                        if (exclusion != "M_Head")
                        {
                            foreach (Head head in gameObject.GetComponentsInChildren<Head>())
                            {
                                if (head.gameObject.name.Contains("Bete"))
                                {
                                    head.gameObject.transform.localScale *= 0f;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Forces its unit to die on every frame. Health is set to zero, damage immunity is cleared so
    /// the kill is not blocked, the health bar is hidden, and Die is called again.
    /// </summary>
    public class NoHP : MonoBehaviour
    {
        Unit unit;

        public void Start()
        {
            // Stays null when no Unit is found, and then Update does nothing.
            unit = gameObject.GetComponentInChildren<Unit>();
        }

        public void Update()
        {
            if (unit)
            {
                unit.SetHealthBarActive(false);
                unit.data.health = 0;
                unit.data.immunityForSeconds = 0f;
                unit.data.healthHandler.Die(null);
            }
        }
    }
}
