// Stand-in for the game's level content: the catalogue of things, the prefabs spawned by name, and what each level holds.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

public static class LevelStock
{
    // One spawnable kind of thing: where it is made from and how.
    class Spec
    {
        public string Name;
        public string Kind;          // item, valuable, enemy, box
        public Item Item;
        public ValuableVolume.Type Size;
        public float Min, Max;
        public System.Type Script;
        public int Health = 100;
        public SemiFunc.Rarity Rarity;
    }

    static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>();
    static readonly Dictionary<string, PrefabRef> Refs = new Dictionary<string, PrefabRef>();
    static readonly List<EnemySetup>[] Tiers = { new List<EnemySetup>(), new List<EnemySetup>(), new List<EnemySetup>() };
    static LevelValuables _presets;
    static StatsManager _statsDone;
    static RunManager _runDone;
    static MetaManager _metaDone;
    static GameObject _templates;

    static LevelStock() { PhotonNetwork.PrefabSource = Make; }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- the catalogue -------------------------------------------------------------------

    // Builds the catalogue once and hands it to the game's lists (items, level presets, pools).
    public static void Catalogue()
    {
        PhotonNetwork.PrefabSource = Make;
        if (_templates == null)
        {
            Specs.Clear(); Refs.Clear();
            foreach (var t in Tiers) t.Clear();
            _templates = new GameObject("Prefabs (templates)");
            _templates.SetActive(false);
            Object.DontDestroyOnLoad(_templates);
            DefineItems();
            DefineValuables();
            DefineEnemies();
            for (int r = 0; r < 4; r++)
            {
                var rarity = (SemiFunc.Rarity)r;
                AddSpec(new Spec { Name = "Cosmetic World Object " + rarity, Kind = "box", Rarity = rarity }, "Cosmetics/");
            }
            foreach (var spec in Specs.Values) Template(spec);
        }
        if (StatsManager.instance == _statsDone && RunManager.instance == _runDone && MetaManager.instance == _metaDone) return;
        _statsDone = StatsManager.instance; _runDone = RunManager.instance; _metaDone = MetaManager.instance;
        var stats = StatsManager.instance;
        if (stats != null)
            foreach (var spec in Specs.Values)
                if (spec.Item != null) stats.itemDictionary[spec.Item.name] = spec.Item;
        var run = RunManager.instance;
        if (run != null)
        {
            foreach (var level in run.levels)
                if (level != null && !level.ValuablePresets.Contains(_presets)) level.ValuablePresets.Add(_presets);
            foreach (var pair in Refs) run.singleplayerPool[pair.Key] = pair.Value.Prefab;
        }
        var meta = MetaManager.instance;
        if (meta != null && meta.cosmeticAssets.Count == 0)
        {
            string[] looks = { "Cap", "Scarf", "Glasses", "Bow", "Crown", "Mask", "Boots", "Cape" };
            for (int i = 0; i < looks.Length; i++)
            {
                var go = new GameObject("Cosmetic " + looks[i]);
                go.transform.SetParent(_templates.transform, false);
                var asset = go.AddComponent<CosmeticAsset>();
                asset.assetName = looks[i];
                asset.rarity = (SemiFunc.Rarity)(i % 4);
                meta.cosmeticAssets.Add(asset);
            }
        }
    }

    static void AddSpec(Spec spec, string folder)
    {
        Specs[folder + spec.Name] = spec;
        Refs[folder + spec.Name] = new PrefabRef(spec.Name, folder + spec.Name);
    }

    static void DefineItems()
    {
        void I(string name, SemiFunc.itemType type, int min, int max, System.Type script, bool battery, string about)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = name.StartsWith("Item ") ? name.Substring(5) : name;
            item.itemNameLocalized = new LocalizedName(item.itemName);
            item.description = about;
            item.itemType = type;
            item.valueMin = min; item.valueMax = max;
            item.hasBattery = battery;
            AddSpec(new Spec { Name = name, Kind = "item", Item = item, Script = script }, "Items/");
            item.prefab = Refs["Items/" + name];
        }
        I("Item Gun Handgun", SemiFunc.itemType.gun, 8, 12, typeof(ItemGun), true, "A small gun that runs on its battery.");
        I("Item Gun Shotgun", SemiFunc.itemType.gun, 15, 20, typeof(ItemGun), true, "A big gun: hard hits, heavy on the battery.");
        I("Item Gun Tranq", SemiFunc.itemType.gun, 10, 12, typeof(ItemGunTranq), true, "Puts whatever it hits to sleep.");
        I("Item Melee Sledge Hammer", SemiFunc.itemType.melee, 5, 8, typeof(ItemMelee), false, "Swing it at a monster.");
        I("Item Grenade Explosive", SemiFunc.itemType.grenade, 3, 5, typeof(ItemGrenade), false, "Goes off three seconds after the pin.");
        I("Item Mine Explosive", SemiFunc.itemType.mine, 3, 5, typeof(ItemGrenade), false, "Goes off when set.");
        I("Item Orb Zero Gravity", SemiFunc.itemType.orb, 6, 9, typeof(ItemOrb), true, "Things near it float.");
        I("Item Orb Indestructible", SemiFunc.itemType.orb, 8, 10, typeof(ItemOrbIndestructible), true, "Things near it do not break.");
        I("Item Drone Battery", SemiFunc.itemType.drone, 6, 8, typeof(ItemDrone), true, "Follows a thing around.");
        I("Item Drone Indestructible", SemiFunc.itemType.drone, 8, 10, typeof(ItemDroneIndestructible), true, "Keeps the thing it follows from breaking.");
        I("Item Health Pack Small", SemiFunc.itemType.healthPack, 2, 4, typeof(ItemHealthPack), false, "Heals 25.");
        I("Item Revive", SemiFunc.itemType.healthPack, 10, 14, typeof(ItemReviveItem), false, "Brings a dead player back.");
        I("Item Cart Medium", SemiFunc.itemType.cart, 10, 14, typeof(PhysGrabCart), false, "Carries valuables.");
        I("Item Cart Small", SemiFunc.itemType.pocket_cart, 6, 9, typeof(PhysGrabCart), false, "A cart for the pocket.");
        I("Item Valuable Box", SemiFunc.itemType.cart, 5, 7, typeof(ItemValuableBox), false, "Holds small valuables safely.");
        I("Item Power Crystal", SemiFunc.itemType.power_crystal, 4, 6, null, false, "Fills the charging station.");
        I("Item Valuable Tracker", SemiFunc.itemType.tracker, 4, 6, null, true, "Points at valuables.");
        I("Item Extendable Ladder", SemiFunc.itemType.tracker, 3, 5, null, false, "A ladder.");
        I("Item Phase Bridge", SemiFunc.itemType.tracker, 3, 5, null, false, "A bridge.");
        I("Item Vehicle Semi-scooter", SemiFunc.itemType.vehicle, 20, 25, typeof(ItemVehicle), true, "Drive it.");
        foreach (var up in new[] { "Player Health", "Player Energy", "Player Extra Jump", "Player Sprint Speed", "Player Grab Strength", "Player Grab Range",
            "Player Grab Throw", "Player Tumble Launch", "Player Tumble Climb", "Player Tumble Wings", "Player Crouch Rest", "Map Player Count", "Death Head Battery" })
            I("Item Upgrade " + up, SemiFunc.itemType.item_upgrade, 5, 9, typeof(ItemUpgrade), false, "Raises " + up + ".");
    }

    static void DefineValuables()
    {
        _presets = new GameObject("Level Valuables - Generic").AddComponent<LevelValuables>();
        _presets.transform.SetParent(_templates.transform, false);
        void V(string name, ValuableVolume.Type size, float min, float max)
        {
            AddSpec(new Spec { Name = "Valuable " + name, Kind = "valuable", Size = size, Min = min, Max = max }, "Valuables/");
            _presets.Of(size).Add(Refs["Valuables/Valuable " + name]);
        }
        V("Ring", ValuableVolume.Type.Tiny, 800f, 1500f);
        V("Pocket Watch", ValuableVolume.Type.Tiny, 600f, 1200f);
        V("Teapot", ValuableVolume.Type.Small, 1000f, 2000f);
        V("Music Box", ValuableVolume.Type.Small, 900f, 1800f);
        V("Radio", ValuableVolume.Type.Medium, 1500f, 3000f);
        V("Globe", ValuableVolume.Type.Medium, 1500f, 2500f);
        V("Television", ValuableVolume.Type.Big, 3000f, 5000f);
        V("Painting", ValuableVolume.Type.Wide, 2500f, 4500f);
        V("Floor Lamp", ValuableVolume.Type.Tall, 2000f, 3500f);
        V("Statue", ValuableVolume.Type.VeryTall, 5000f, 8000f);
        AddSpec(new Spec { Name = "Enemy Valuable Small", Kind = "orb", Size = ValuableVolume.Type.Tiny, Min = 1000f, Max = 1500f }, "Valuables/");
        AddSpec(new Spec { Name = "Money Bag", Kind = "money", Size = ValuableVolume.Type.Small, Min = 1000f, Max = 1000f }, "Valuables/");
        AddSpec(new Spec { Name = "Surplus Valuable", Kind = "surplus", Size = ValuableVolume.Type.Small, Min = 100f, Max = 100f }, "Valuables/");
    }

    static void DefineEnemies()
    {
        void E(int tier, string kind, System.Type script, int health, int count = 1)
        {
            string prefab = "Enemy - " + kind;
            if (!Specs.ContainsKey("Enemies/" + prefab)) AddSpec(new Spec { Name = prefab, Kind = "enemy", Script = script, Health = health }, "Enemies/");
            var setupGo = new GameObject(count > 1 ? "Enemy Group - " + count + " " + kind : prefab);
            setupGo.transform.SetParent(_templates.transform, false);
            var setup = setupGo.AddComponent<EnemySetup>();
            for (int i = 0; i < count; i++) setup.spawnObjects.Add(Refs["Enemies/" + prefab]);
            Tiers[tier - 1].Add(setup);
        }
        E(1, "Duck", typeof(EnemyDuck), 100);
        E(1, "Tumbler", typeof(EnemyTumbler), 150);
        E(1, "Gnome", typeof(EnemyGnome), 40, 3);
        E(1, "Bang", typeof(EnemyBang), 40, 2);
        E(1, "Birthday Boy", typeof(EnemyBirthdayBoy), 120);
        E(1, "Elsa", typeof(EnemyElsa), 120);
        E(2, "Shadow", typeof(EnemyShadow), 200);
        E(2, "Thin Man", typeof(EnemyThinMan), 150);
        E(2, "Heart Hugger", typeof(EnemyHeartHugger), 180);
        E(2, "Tricycle", typeof(EnemyTricycle), 150);
        E(2, "Valuable Thrower", typeof(EnemyValuableThrower), 150);
        E(2, "Slow Mouth", typeof(EnemySlowMouth), 120);
        E(3, "Hunter", typeof(EnemyHunter), 250);
        E(3, "Floater", typeof(EnemyFloater), 250);
        E(3, "Snatcher", typeof(EnemySnatcher), 300);
        E(3, "Bomb Thrower", typeof(EnemyBombThrower), 200);
    }

    public static void FillEnemySetups(EnemyDirector d)
    {
        Catalogue();
        d.enemiesDifficulty1 = new List<EnemySetup>(Tiers[0]);
        d.enemiesDifficulty2 = new List<EnemySetup>(Tiers[1]);
        d.enemiesDifficulty3 = new List<EnemySetup>(Tiers[2]);
    }

    public static void FillBoxSetups(ValuableDirector d)
    {
        Catalogue();
        d.cosmeticWorldObjectSetups.Clear();
        float[] chance = { 0.6f, 0.35f, 0.2f, 0.1f };
        for (int r = 0; r < 4; r++)
            d.cosmeticWorldObjectSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup
            {
                rarity = (SemiFunc.Rarity)r,
                prefab = Refs["Cosmetics/Cosmetic World Object " + (SemiFunc.Rarity)r],
                volume = ValuableVolume.Type.Small,
                chanceCurve = AnimationCurve.Linear(0f, chance[r], 1f, Mathf.Min(1f, chance[r] * 2f)),
            });
    }

    // ---- making things -------------------------------------------------------------------

    static void Template(Spec spec)
    {
        var go = Build(spec, _templates.transform, spec.Name);
        Refs[Path(spec)].Prefab = go;
    }

    static string Path(Spec spec) => spec.Kind switch
    {
        "item" => "Items/", "enemy" => "Enemies/", "box" => "Cosmetics/", _ => "Valuables/",
    } + spec.Name;

    // The prefab source: a fresh object of the kind named by its resource path.
    public static GameObject Make(string resourcePath, Vector3 position, Quaternion rotation)
    {
        Catalogue();
        if (resourcePath == null || !Specs.TryGetValue(resourcePath, out var spec)) return null;
        var go = Build(spec, null, spec.Name + "(Clone)", position, rotation);
        return go;
    }

    // Spawns by resource path the way the game does: a room object in a room, a plain object offline.
    public static GameObject Spawn(string resourcePath, Vector3 position, Quaternion rotation)
    {
        if (PhotonNetwork.InRoom) return PhotonNetwork.InstantiateRoomObject(resourcePath, position, rotation, 0, null);
        return Make(resourcePath, position, rotation);
    }

    static GameObject Build(Spec spec, Transform parent, string name, Vector3 at = default, Quaternion turn = default)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.transform.rotation = turn.x == 0f && turn.y == 0f && turn.z == 0f && turn.w == 0f ? Quaternion.identity : turn;
        switch (spec.Kind)
        {
            case "item": BuildItem(go, spec); break;
            case "enemy": BuildEnemy(go, spec); break;
            case "box": BuildBox(go, spec); break;
            default: BuildValuable(go, spec); break;
        }
        go.SetActive(true);
        return go;
    }

    static Vector3 SizeOf(ValuableVolume.Type t) => t switch
    {
        ValuableVolume.Type.Tiny => new Vector3(0.2f, 0.2f, 0.2f), ValuableVolume.Type.Small => new Vector3(0.4f, 0.4f, 0.4f),
        ValuableVolume.Type.Medium => new Vector3(0.6f, 0.6f, 0.6f), ValuableVolume.Type.Big => new Vector3(1f, 1f, 1f),
        ValuableVolume.Type.Wide => new Vector3(1.6f, 0.6f, 0.6f), ValuableVolume.Type.Tall => new Vector3(0.5f, 1.4f, 0.5f),
        _ => new Vector3(0.8f, 2.2f, 0.8f),
    };

    static void Physical(GameObject go, Vector3 size, float mass)
    {
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<PhotonView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        var body = go.AddComponent<PhysGrabObject>();
        body.midPointOffset = new Vector3(0f, size.y / 2f, 0f);
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var c = new GameObject(name);
        c.transform.SetParent(parent.transform, false);
        c.transform.localPosition = local;
        return c;
    }

    static void BuildValuable(GameObject go, Spec spec)
    {
        Physical(go, SizeOf(spec.Size), 1f + (int)spec.Size);
        var v = go.AddComponent<ValuableObject>();
        v.volumeType = spec.Size;
        v.valuePreset = new Value(spec.Min, spec.Max);
        go.AddComponent<ValuableDiscoverGraphic>();
        if (spec.Kind == "orb") { go.AddComponent<EnemyValuable>(); go.AddComponent<MeshRenderer>(); }
        if (spec.Kind == "money") go.AddComponent<MoneyValuable>();
        if (spec.Kind == "surplus") go.AddComponent<SurplusValuable>();
    }

    static void BuildBox(GameObject go, Spec spec)
    {
        Physical(go, new Vector3(0.5f, 0.5f, 0.5f), 2f);
        var health = go.AddComponent<NotValuableObject>();
        health.healthMax = 100f; health.healthCurrent = 100;
        go.AddComponent<ValuableDiscoverCustom>();
        go.AddComponent<MapCustom>();
        go.AddComponent<CosmeticWorldObject>().rarity = spec.Rarity;
    }

    static void BuildItem(GameObject go, Spec spec)
    {
        var item = spec.Item;
        bool cart = spec.Script == typeof(PhysGrabCart);
        bool small = item.itemType == SemiFunc.itemType.pocket_cart;
        Vector3 size = cart ? (small ? new Vector3(0.6f, 0.5f, 0.8f) : new Vector3(1.4f, 0.6f, 2f)) : new Vector3(0.4f, 0.3f, 0.4f);
        Physical(go, size, cart ? 8f : 1f);
        var health = go.AddComponent<NotValuableObject>();
        health.healthMax = 100f; health.healthCurrent = 100;
        if (item.hasBattery) { go.AddComponent<ItemBattery>(); Child(go, "Battery", Vector3.up * 0.3f).AddComponent<BatteryVisualLogic>(); }
        if (item.itemType != SemiFunc.itemType.cart && item.itemType != SemiFunc.itemType.vehicle)   // a pocket cart fits in a slot
            go.AddComponent<ItemEquippable>();
        if (cart)
        {
            go.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
            var bed = Child(go, "In Cart", new Vector3(0f, size.y, 0f));
            var inside = bed.AddComponent<BoxCollider>();
            inside.isTrigger = true;
            inside.size = new Vector3(size.x * 0.9f, 1.2f, size.z * 0.9f);
            inside.center = new Vector3(0f, 0.4f, 0f);
            Child(go, "Value Screen", new Vector3(0f, 1f, -size.z / 2f)).AddComponent<ValueScreen>();
            var area = go.AddComponent<PhysGrabObjectGrabArea>();
            area.grabAreas.Add(new PhysGrabObjectGrabArea.GrabArea { grabAreaTransform = Child(go, "Handle", new Vector3(0f, 1f, -size.z / 2f)).transform });
        }
        if (spec.Name.Contains("Gun") || spec.Name.Contains("Melee"))
        {
            var hurt = Child(go, "Hurt Collider", Vector3.zero).AddComponent<HurtCollider>();
            hurt.playerLogic = false;
            hurt.enemyLogic = true;
            hurt.enemyDamage = spec.Name.Contains("Shotgun") ? 80 : 50;
        }
        if (spec.Name.Contains("Gun")) go.AddComponent<ItemGun>();
        if (spec.Name == "Item Orb Indestructible") go.AddComponent<ItemOrb>();
        if (spec.Name == "Item Drone Indestructible") go.AddComponent<ItemDrone>();
        if (spec.Script != null && go.GetComponent(spec.Script) == null) go.AddComponent(spec.Script);
        if (cart) go.GetComponent<PhysGrabCart>().isSmallCart = small;
        var attributes = go.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.itemName = item.itemName;
        attributes.itemType = item.itemType;
    }

    static void BuildEnemy(GameObject go, Spec spec)
    {
        go.AddComponent<PhotonView>();
        var parent = go.AddComponent<EnemyParent>();
        parent.enemyName = spec.Name.Substring("Enemy - ".Length);
        var body = Child(go, "Enemy", Vector3.zero);
        body.AddComponent<PhotonView>();
        var health = body.AddComponent<EnemyHealth>();
        health.health = spec.Health;
        body.AddComponent<EnemyStateStunned>();
        body.AddComponent<EnemyVision>();
        body.AddComponent<EnemyOnScreen>();
        body.AddComponent<EnemyPlayerDistance>();
        body.AddComponent<Enemy>();
        if (spec.Script != null) body.AddComponent(spec.Script);
        if (spec.Script == typeof(EnemyBombThrower)) Child(body, "Head", Vector3.up * 1.5f).AddComponent<EnemyBombThrowerHead>();
        if (spec.Script == typeof(EnemyFloater))
        {
            body.AddComponent<EnemyFloaterHalloweenState>();
            var attack = Child(body, "Attack", Vector3.zero);
            attack.AddComponent<FloaterAttackLogic>();
        }
        var rbGo = Child(body, "Rigidbody", Vector3.zero);
        rbGo.layer = LayerMask.NameToLayer("Enemy");
        rbGo.AddComponent<Rigidbody>().isKinematic = true;   // a solid body that moves with the monster
        var col = rbGo.AddComponent<BoxCollider>();
        col.size = new Vector3(0.8f, 1.6f, 0.8f);
        col.center = new Vector3(0f, 0.8f, 0f);
        col.isTrigger = true;
        var solid = rbGo.AddComponent<BoxCollider>();
        solid.size = col.size;
        solid.center = col.center;
        rbGo.AddComponent<PhotonView>();
        rbGo.AddComponent<PhysGrabObject>();   // players grab monsters too
        rbGo.AddComponent<EnemyRigidbody>();
        rbGo.AddComponent<EnemyTriggerAttack>();
        rbGo.tag = "Phys Grab Object";
        var hand = Child(body, "Hurt Collider", Vector3.up).AddComponent<HurtCollider>();
        hand.playerDamage = 10;
    }

    // ---- a level's things ----------------------------------------------------------------

    // Called by the level generator once the rooms stand: what this kind of level holds.
    public static void Fill(LevelGenerator generator)
    {
        Catalogue();
        NavMesh.Doorways.Clear();
        var run = RunManager.instance;
        if (generator == null || run == null || run.levelCurrent == null) return;
        Level level = run.levelCurrent;
        bool lobby = level == run.levelLobby, shop = run.levelShop.Contains(level), arena = run.levelArena.Contains(level), normal = run.levels.Contains(level);
        if (!lobby && !shop && !arena && !normal) return;
        bool host = SemiFunc.IsMasterClientOrSingleplayer();

        var root = new GameObject("Level Things");
        root.SetActive(false);
        root.AddComponent<PhotonView>();
        root.AddComponent<RoundDirector>();
        root.AddComponent<ValuableDirector>();
        root.AddComponent<EnemyDirector>();
        root.AddComponent<ItemManager>();
        root.AddComponent<EnemyBangDirector>();
        root.AddComponent<EnemyGnomeDirector>();
        root.AddComponent<CosmeticTokenUI>();
        root.SetActive(true);

        Vector3 truck = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position
            : generator.Truck != null ? generator.Truck.position : Vector3.zero;
        if (!arena) ChargingStationAt(truck + new Vector3(3f, 0f, 2f));
        if (lobby || shop) MachineAt(shop ? RoomCentre(generator, false) + new Vector3(4f, 0f, 4f) : truck + new Vector3(-3f, 0f, 2f));

        if (shop)
        {
            Vector3 floor = RoomCentre(generator, false);
            PointAt(floor + new Vector3(0f, 0f, -4f), 0);
            var door = DoorAt(floor + new Vector3(-6f, 0f, 0f), Quaternion.identity, "Shop Keycard Door");
            door.AddComponent<ShopKeycardDoor>().hingedPhysGrabObject = door.GetComponent<PhysGrabObject>();
            if (host)
            {
                int i = 0;
                foreach (var spec in Specs.Values)
                {
                    if (spec.Kind != "item") continue;
                    Spawn(Path(spec), floor + new Vector3(-4.5f + (i % 8) * 1.2f, 0.2f, 1f + (i / 8) * 1.2f), Quaternion.identity);
                    i++;
                }
            }
        }

        if (lobby || normal)
        {
            var manager = ItemManager.instance;
            if (manager != null && host) manager.GetPurchasedItems();
        }

        if (!normal) return;
        var rooms = new List<RoomVolume>();
        foreach (var r in generator.RoomVolumes) if (r != null && !r.Truck) rooms.Add(r);

        // Extraction points: the extraction room first, then the others furthest from the truck.
        var byFar = new List<RoomVolume>(rooms);
        float Rank(RoomVolume r) => (r.Extraction ? 1000f : 0f) + Vector3.Distance(r.transform.position, truck);
        byFar.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
        int points = Mathf.Min(byFar.Count, run.levelsCompleted >= 1 ? 3 : 2);
        for (int i = 0; i < points; i++)
        {
            PointAt(byFar[i].transform.position + new Vector3(0f, 0f, -4.5f), i);
            byFar[i].Extraction = true;
        }

        // A door in the side of each room that faces the middle of the level (the near side for a room on it); paths go by it.
        foreach (var r in rooms)
        {
            Vector3 c = r.transform.position, outward = c.x < -1f ? Vector3.right : c.x > 1f ? Vector3.left : Vector3.back;
            Quaternion turn = Quaternion.LookRotation(outward);
            Vector3 middle = c + Vector3.Scale(outward, r.size / 2f) - outward * 0.2f;
            DoorAt(middle - turn * Vector3.right * 0.6f, turn, "Door " + (r.Module != null ? r.Module.name : r.name));
            NavMesh.Doorways.Add((new Bounds(c, r.size), middle + outward * 1.5f, middle - outward * 1.5f));
        }
        PitAt(new Vector3(-30f, 0f, 40f));

        // Valuable spots at the path points outside the truck, sizes in turn.
        int n = 0;
        foreach (var lp in generator.LevelPathPoints)
        {
            if (lp == null || lp.Truck || (lp.Room != null && lp.Room.Truck)) continue;
            var spot = new GameObject("Valuable Volume " + n);
            spot.transform.position = lp.transform.position + new Vector3(0.6f, 0.3f, 0.6f);
            spot.AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)(n % 7);
            n++;
        }

        if (!host) return;
        var loot = ValuableDirector.instance;
        var steps = loot.SetupHost();
        while (steps.MoveNext()) { }
        float total = 0f;
        foreach (var v in loot.spawned) if (v != null) total += v.dollarValueCurrent;
        var round = RoundDirector.instance;
        round.haulGoal = Mathf.Max(1000, Mathf.RoundToInt(total * 0.6f / 1000f) * 1000);

        // Two carts and a few items wait in the truck.
        Spawn("Items/Item Cart Medium", truck + new Vector3(-2f, 0.1f, 3.5f), Quaternion.identity);
        Spawn("Items/Item Cart Medium", truck + new Vector3(2f, 0.1f, 3.5f), Quaternion.identity);
        string[] kit = { "Item Drone Battery", "Item Orb Zero Gravity", "Item Gun Handgun", "Item Grenade Explosive", "Item Melee Sledge Hammer" };
        for (int i = 0; i < kit.Length; i++) Spawn("Items/" + kit[i], truck + new Vector3(-2f + i, 0.3f, -1.5f), Quaternion.identity);

        // Three monsters: one of each difficulty, away from the truck.
        var director = EnemyDirector.instance;
        var far = new List<LevelPoint>();
        foreach (var lp in generator.LevelPathPoints) if (lp != null && !lp.Truck && Vector3.Distance(lp.transform.position, truck) > 15f) far.Add(lp);
        var tiers = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
        for (int t = 0; t < 3 && far.Count > 0; t++)
        {
            var setup = tiers[t][(run.levelsCompleted + Random.Range(0, tiers[t].Count)) % tiers[t].Count];
            foreach (var pr in setup.spawnObjects)
            {
                var lp = far[Random.Range(0, far.Count)];
                var go = Spawn(pr.ResourcePath, lp.transform.position, Quaternion.identity);
                var ep = go != null ? go.GetComponent<EnemyParent>() : null;
                if (ep != null) ep.firstSpawnPointUsed = ep.placedByLevel = true;
            }
        }
    }

    static Vector3 RoomCentre(LevelGenerator generator, bool truck)
    {
        foreach (var r in generator.RoomVolumes) if (r != null && r.Truck == truck) return r.transform.position;
        return Vector3.zero;
    }

    // A death pit in a far corner of the floor: whoever stands in it dies.
    static void PitAt(Vector3 at)
    {
        var go = new GameObject("Death Pit");
        go.SetActive(false);
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(4f, 3f, 4f);
        box.center = new Vector3(0f, 0.5f, 0f);
        var pit = go.AddComponent<HurtCollider>();
        pit.deathPit = pit.checkTouches = true;
        go.SetActive(true);
    }

    static void ChargingStationAt(Vector3 at)
    {
        var go = new GameObject("Charging Station");
        go.SetActive(false);
        go.transform.position = at;
        var area = Child(go, "Charge Area", Vector3.zero);
        var box = area.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(2f, 2f, 2f);
        box.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<PhotonView>();
        go.AddComponent<ChargingStation>().chargeArea = area.transform;
        go.SetActive(true);
    }

    static void MachineAt(Vector3 at)
    {
        var go = new GameObject("Cosmetic Shop Machine");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        Child(go, "Info Text", Vector3.up).AddComponent<InfoTextTrigger>().text = "Put a token in";
        go.AddComponent<CosmeticShopMachine>();
        Child(go, "Animator", Vector3.zero).AddComponent<CosmeticShopMachineAnimator>();
        go.SetActive(true);
    }

    static void PointAt(Vector3 at, int number)
    {
        var go = new GameObject("Extraction Point " + (number + 1));
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var area = Child(go, "Extraction Area", Vector3.zero);
        var box = area.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(3.8f, 2.5f, 3.8f);   // room for the 4 x 4 layouts laid on it
        box.center = new Vector3(0f, 1.25f, 0f);
        var tube = Child(go, "Extraction Tube", Vector3.up * 3f);
        Child(tube, "Screen", Vector3.zero).AddComponent<TextMeshPro>();
        Child(tube, "Screen Light", Vector3.zero).AddComponent<Light>();
        var hurt = Child(tube, "Hurt Colliders", Vector3.down * 3f);
        var blade = hurt.AddComponent<BoxCollider>();
        blade.isTrigger = true;
        blade.size = box.size;
        blade.center = new Vector3(0f, 1.25f, 0f);
        var h = hurt.AddComponent<HurtCollider>();
        h.playerDamage = 25;
        h.physLogic = false;
        h.enemyLogic = true; h.enemyKill = true;   // the tube slams down on monsters too
        var station = Child(go, "Shop Station", new Vector3(1.8f, 0f, 0f));
        Child(station, "Button", Vector3.up).AddComponent<StaticGrabObject>();
        go.AddComponent<ExtractionPoint>();
        go.SetActive(true);
    }

    static GameObject DoorAt(Vector3 at, Quaternion turn, string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
        go.transform.SetPositionAndRotation(at, turn);
        go.AddComponent<PhotonView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(1.2f, 2.2f, 0.1f);
        box.center = new Vector3(0.6f, 1.1f, 0f);
        go.AddComponent<HingeJoint>();
        go.AddComponent<PhysGrabObjectImpactDetector>().isIndestructible = true;
        var body = go.AddComponent<PhysGrabObject>();
        body.isActive = true;
        go.AddComponent<PhysGrabHinge>();
        go.tag = "Wall";
        go.SetActive(true);
        return go;
    }

    // ---- the text for the start program's "world" command ---------------------------------

    static string P(Vector3 v) => "(" + v.x.ToString("0.0", Inv) + ", " + v.y.ToString("0.0", Inv) + ", " + v.z.ToString("0.0", Inv) + ")";
    static string D(float dollars) => "$" + Mathf.RoundToInt(dollars).ToString("N0", Inv);

    static string Where(Component thing)
    {
        foreach (var cart in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
        {
            var body = thing.GetComponent<PhysGrabObject>();
            if (body != null && cart.itemsInCart.Contains(body)) return "in cart " + cart.name;
        }
        var round = RoundDirector.instance;
        if (round != null)
            foreach (var go in round.extractionPointList)
            {
                var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ep != null && ep.InArea(thing.transform.position)) return "in extraction point " + ep.name;
            }
        var held = thing.GetComponent<PhysGrabObject>();
        if (held != null && held.grabbed) return "held";
        return "on the floor " + P(thing.transform.position);
    }

    // A cube stood over a point's button (a box taken out of the round's own): its health may be a progress bar.
    static NotValuableObject ButtonCube(ExtractionPoint ep)
    {
        var button = ep.shopStation != null ? ep.shopStation.GetComponentInChildren<StaticGrabObject>(true) : null;
        if (button == null) return null;
        foreach (var box in Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
        {
            Vector3 d = box.transform.position - button.transform.position;
            if (new Vector2(d.x, d.z).magnitude < 0.5f && !RoundDirector.instance.cosmeticWorldObjects.Contains(box)) return box.GetComponent<NotValuableObject>();
        }
        return null;
    }

    public static void Describe(StringBuilder sb)
    {
        var director = EnemyDirector.instance;
        if (director != null)
        {
            sb.Append("Enemies: ").Append(director.enemiesSpawned.Count).Append('\n');
            foreach (var ep in director.enemiesSpawned)
            {
                if (ep == null) continue;
                var h = ep.Enemy != null ? ep.Enemy.Health : null;
                string state = !ep.Spawned ? "despawned (back in " + Mathf.Max(0f, ep.DespawnedTimer).ToString("0", Inv) + " s)"
                    : h != null && h.dead ? "dead" : "alive, " + (ep.Enemy != null ? ep.Enemy.CurrentState.ToString() : "?")
                      + (ep.Enemy != null && ep.Enemy.TargetPlayerAvatar != null ? " chasing " + SemiFunc.PlayerGetName(ep.Enemy.TargetPlayerAvatar) : "");
                sb.Append("  ").Append(ep.enemyName).Append(" [").Append(ep.name).Append("] health ")
                  .Append(h != null ? h.healthCurrent + "/" + h.health : "?").Append(", ").Append(state)
                  .Append(", at ").Append(P(ep.Enemy != null ? ep.Enemy.transform.position : ep.transform.position)).Append('\n');
            }
        }
        var valuables = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        float sum = 0f;
        foreach (var v in valuables) sum += v.dollarValueCurrent;
        sb.Append("Valuables: ").Append(valuables.Length).Append(", worth ").Append(D(sum)).Append('\n');
        foreach (var v in valuables)
            sb.Append("  ").Append(v.name.Replace("(Clone)", "")).Append(' ').Append(D(v.dollarValueCurrent))
              .Append(v.dollarValueCurrent < v.dollarValueOriginal ? " (of " + D(v.dollarValueOriginal) + ")" : "")
              .Append(", ").Append(Where(v)).Append('\n');
        var carts = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
        sb.Append("Carts: ").Append(carts.Length).Append('\n');
        foreach (var c in carts)
        {
            var names = new List<string>();
            foreach (var o in c.itemsInCart) if (o != null) names.Add(o.name.Replace("(Clone)", ""));
            sb.Append("  ").Append(c.name).Append(" at ").Append(P(c.transform.position)).Append(": ").Append(c.itemsInCart.Count)
              .Append(" inside (").Append(D(c.haulCurrent)).Append(")").Append(names.Count > 0 ? ": " + string.Join(", ", names) : "").Append('\n');
        }
        var round = RoundDirector.instance;
        if (round != null)
        {
            sb.Append("Extraction points: ").Append(round.extractionPointList.Count).Append(", completed ").Append(round.extractionPointsCompleted)
              .Append(round.allExtractionPointsCompleted ? " (all)" : "").Append(", level goal ").Append(D(round.haulGoal))
              .Append(", hauled ").Append(D(round.totalHaul)).Append(round.extractionPointSurplus > 0 ? ", surplus " + D(round.extractionPointSurplus) : "").Append('\n');
            foreach (var go in round.extractionPointList)
            {
                var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ep == null) continue;
                sb.Append("  ").Append(ep.name).Append(": ").Append(ep.currentState).Append(ep.isLocked ? " (locked)" : "")
                  .Append(ep.isShop ? ", cost $" + ep.haulCurrent + "K" : ", goal " + D(ep.haulGoal) + ", haul " + D(ep.haulCurrent))
                  .Append(", at ").Append(P(ep.transform.position));
                var cube = ButtonCube(ep);
                sb.Append(cube != null ? ", button cube health " + cube.healthCurrent + "/" + Mathf.RoundToInt(cube.healthMax) : "").Append('\n');
            }
            if (round.cosmeticWorldObjects.Count > 0 || round.cosmeticWorldObjectsExtracted.Count > 0)
            {
                sb.Append("Cosmetic boxes: ").Append(round.cosmeticWorldObjects.Count).Append(", extracted ").Append(round.cosmeticWorldObjectsExtracted.Count).Append('\n');
                foreach (var box in round.cosmeticWorldObjects)
                    if (box != null) sb.Append("  ").Append(box.rarity).Append(" box, ").Append(Where(box)).Append('\n');
            }
        }
        var items = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
        sb.Append("Items: ").Append(items.Length).Append('\n');
        foreach (var it in items)
        {
            var battery = it.GetComponent<ItemBattery>();
            var slot = it.GetComponent<ItemEquippable>();
            sb.Append("  ").Append(it.item != null ? it.item.name : it.name).Append(it.shopItem ? ", for sale $" + it.value + "K" : "")
              .Append(battery != null ? ", battery " + Mathf.RoundToInt(battery.batteryLife) + "%" : "")
              .Append(slot != null && slot.isEquipped ? ", in slot " + (slot.inventorySpotIndex + 1) : ", " + Where(it)).Append('\n');
        }
        var station = ChargingStation.instance;
        if (station != null) sb.Append("Charging station: ").Append(Mathf.RoundToInt(station.chargeFloat * 100f)).Append("% charge, ").Append(station.itemsCharging.Count).Append(" charging\n");
        var machine = CosmeticShopMachine.instance;
        if (machine != null)
            sb.Append("Cosmetic machine: ").Append(machine.stateCurrent).Append(machine.interactingPlayer != null ? ", used by " + SemiFunc.PlayerGetName(machine.interactingPlayer) : "")
              .Append(MetaManager.instance != null ? ", tokens [" + string.Join(",", MetaManager.instance.cosmeticTokens) + "], unlocked " + MetaManager.instance.cosmeticUnlocks.Count : "").Append('\n');
        // Every door of the level, the broken ones switched off among them.
        var doors = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (doors.Length > 0)
        {
            int broken = 0;
            foreach (var d in doors) if (d.broken) broken++;
            sb.Append("Doors: ").Append(doors.Length).Append(", broken ").Append(broken).Append('\n');
        }
    }
}
