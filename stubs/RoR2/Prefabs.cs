// Stand-in for the game's legacy resource loading: the commando body and display, a monster master, and plain monster bodies, built as hidden prefabs.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
        {
            ["Prefabs/CharacterBodies/CommandoBody"] = () => Body("CommandoBody", TeamIndex.Player, 110f, 12f, 7f, 100f, 0.5f, 2f, false),
            ["Prefabs/CharacterBodies/LemurianBody"] = () => Body("LemurianBody", TeamIndex.Monster, 80f, 11f, 8f, 100f, 1f, 2.5f, false),
            ["Prefabs/CharacterBodies/TitanBody"] = () => Body("TitanBody", TeamIndex.Monster, 2100f, 40f, 5f, 1000f, 2f, 8f, true),
            ["Prefabs/CharacterDisplays/CommandoDisplay"] = Display,
            ["Prefabs/CharacterMasters/MercMonsterMaster"] = Master,
        };

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Only the five paths in builders give a prefab here, each built on first request and
            // cached after; other paths give null, whereas the game's loader reaches all its
            // legacy resource paths.
            if (!loaded.TryGetValue(path, out var go) && builders.TryGetValue(path, out var build)) loaded[path] = go = build();
            return go as T;
        }

        // Prefabs are hidden before parts are added, so no part of them wakes.
        static GameObject Prefab(string name) => GameLoop.MakePrefab(new GameObject(name));

        static GameObject Child(GameObject parent, string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static EntityStateMachine Machine(GameObject go, string name, Type initial, Type main)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(initial);
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        // A walking body on the body layer with a capsule, motor, skills, Body and Weapon machines, and a model
        // whose hurt box sits on the entityPrecise layer. Players spawn through SpawnTeleporterState.
        static GameObject Body(string name, TeamIndex team, float health, float damage, float speed, float mass, float radius, float height, bool champion)
        {
            bool player = team == TeamIndex.Player;
            var go = Prefab(name);
            go.layer = LayerIndex.body.intVal;
            go.AddComponent<NetworkIdentity>();
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = radius; cap.height = height;
            go.AddComponent<TeamComponent>().teamIndex = team;
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = health; body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed; body.isChampion = champion;
            var hc = go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>().mass = mass;
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            if (player) go.AddComponent<CameraTargetParams>();
            var bodyMachine = Machine(go, "Body", player ? typeof(SpawnTeleporterState) : typeof(GenericCharacterMain), typeof(GenericCharacterMain));
            var weapon = Machine(go, "Weapon", typeof(Idle), typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weapon };
            var loc = go.AddComponent<SkillLocator>();
            loc.primary = go.AddComponent<GenericSkill>(); loc.secondary = go.AddComponent<GenericSkill>();
            loc.utility = go.AddComponent<GenericSkill>(); loc.special = go.AddComponent<GenericSkill>();
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            go.AddComponent<SetStateOnHurt>().idleStateMachine = new[] { weapon };

            var model = Child(go, "mdl" + name.Replace("Body", ""));
            model.AddComponent<CharacterModel>();
            var group = model.AddComponent<HurtBoxGroup>();
            var box = Child(model, "HurtBox", LayerIndex.entityPrecise.intVal);
            var hcap = box.AddComponent<CapsuleCollider>();
            hcap.radius = radius; hcap.height = height;
            var hb = box.AddComponent<HurtBox>();
            hb.healthComponent = hc; hb.isBullseye = true;
            group.hurtBoxes = new[] { hb };
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            // A survivor's model offers its one default skin.
            if (player)
            {
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + name.Replace("Body", "") + "Default";
                model.AddComponent<ModelSkinController>().skins = new[] { skin };
            }
            return go;
        }

        static GameObject Display()
        {
            var go = Prefab("CommandoDisplay");
            var model = Child(go, "mdlCommandoDualies");
            model.AddComponent<CharacterModel>();
            model.AddComponent<Animator>();
            return go;
        }

        static GameObject Master()
        {
            var go = Prefab("MercMonsterMaster");
            go.AddComponent<NetworkIdentity>();
            var m = go.AddComponent<CharacterMaster>();
            m.teamIndex = TeamIndex.Monster;
            // In the game this master spawns the mercenary body; this stub gives it the lemurian
            // body.
            m.bodyPrefab = Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
            return go;
        }
    }
}
