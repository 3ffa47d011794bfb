/*
 * The host's part: one loaded local planet of the stand-in game, built as the game would hold it, with
 * the sorters the example and the tests flip, its sorter window and UI root, and the plug-in loaded as
 * BepInEx loads it. Frame runs one UI frame (the window's update, then the plug-in's LateUpdate), and
 * LogicFrame one game tick before it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace SorterReverser.Example;

/// <summary>A sorter of the world: its entity and component, and the entities at its pick and insert ends.</summary>
internal sealed record Sorter(int Entity, int Inserter, int Pick, int Insert);

/// <summary>
/// Sets up one planet scene and places it into the game's static globals: GameMain, LDB, UIRoot,
/// UIMessageBox and Chainloader. A second World overwrites what an earlier one set, so tests should
/// use one World at a time and build a fresh World for each test.
/// </summary>
internal sealed class World : IDisposable {
    /// <summary>
    /// Every position made by Surface lies on a sphere of this radius around the origin. The
    /// planet's realRadius and the power node's lift both use this value.
    /// </summary>
    internal const float Radius = 200f;
    /// <summary>
    /// These ids index modelArray and objectRenderers, which both have 600 slots, so each id must
    /// stay below 600.
    /// </summary>
    internal const int SorterModel = 41, StorageModel = 51, AssemblerModel = 65, GeneratorModel = 54;
    internal const short SorterItem = 2011, StorageItem = 2101, BeltItem = 2001, AssemblerItem = 2303, GeneratorItem = 2203;
    /// <summary>
    /// This one height is shared by the sorter's prefab sign, the sign placed in AddSorter and the
    /// warning's position above Main.
    /// </summary>
    internal const float SignHeight = 1.2f;
    internal readonly GameData Data = new GameData();
    internal readonly GameLogic Logic = new GameLogic();
    /// <summary>
    /// The id 103 must match Factory.planetId. The warning records it as its astroId.
    /// </summary>
    internal readonly PlanetData Planet = new PlanetData { id = 103, realRadius = Radius, factoryLoaded = true };
    internal readonly PlanetFactory Factory = new PlanetFactory { index = 0, planetId = 103 };
    internal UIInserterWindow Window;
    /// <summary>Box to box; belt to assembler; fuel generator to fuel generator; box to box holding cargo;
    /// generator to box, which the plug-in refuses.</summary>
    internal Sorter Main, Belt, Generators, Busy, Refused;
    internal GameObject PluginHost;
    internal Plugin Plugin;
    /// <summary>
    /// The same prefab description serves the sorter's model proto and its instance renderer, so
    /// the two agree on colliders and sign size.
    /// </summary>
    readonly PrefabDesc sorterDesc;
    /// <summary>
    /// This is a template box. BindSorterCollider copies it and widens its z extent over each
    /// sorter's span.
    /// </summary>
    readonly ColliderData sorterCollider = new ColliderData {
        shape = EColliderShape.Box, usage = EColliderUsage.Build, pos = new Vector3(0f, 0.83f, 0f),
        ext = new Vector3(0.26f, 0.15f, 0.115f), q = Quaternion.identity
    };

    /// <summary>
    /// Resets the game's statics first: running, unpaused, tick 0, not the menu demo, an empty
    /// message-box stack and no registered plug-ins. State left by an earlier World therefore
    /// cannot leak in.
    /// </summary>
    internal World() {
        GameMain.isRunning = true;
        GameMain.errored = GameMain.isPaused = GameMain.isFullscreenPaused = false;
        GameMain.gameTick = 0;
        DSPGame.IsMenuDemo = false;
        Localization.isZHCN = false;
        GameSave.dontSaveToLastExit = false;
        // Program clicks messageStack[^1], so any box left over from an earlier run would be
        // clicked instead of the new one.
        UIMessageBox.messageStack.Clear();
        Chainloader.PluginInfos.Clear();
        GameMain.data = Data;
        GameMain.logic = Logic;
        GameMain.localPlanet = Planet;
        Logic.data = Data;
        Logic.threadController = new LogicThreadController { threadManager = new LogicThreadManager { enabledWorkerThreadCount = 2 } };
        Data.localLoadedPlanetFactory = Factory;
        // Eight warning slots. Only slot 1 is filled, by Main's warning.
        Data.warningSystem = new WarningSystem { warningPool = new WarningData[8] };

        sorterDesc = new PrefabDesc {
            isInserter = true, inserterGrade = 1, isPowerConsumer = true, colliders = new[] { sorterCollider },
            signHeight = SignHeight, signSize = 1f
        };
        var slots = new Pose[12];
        // Lays out twelve slot poses on a 3 by 4 grid: x = i % 3 - 1 gives -1, 0 or 1, and z = i /
        // 3 - 1.5 uses integer division. For example, i = 4 gives (0, 0.5, -0.5) and i = 11 gives
        // (1, 0.5, 1.5).
        for (int i = 0; i < slots.Length; i++) slots[i] = new Pose(new Vector3(i % 3 - 1f, 0.5f, i / 3 - 1.5f), Quaternion.identity);
        var models = new List<ModelProto> {
            new ModelProto { ID = SorterModel, PrefabPath = "Entities/Prefabs/inserter-1", prefabDesc = sorterDesc },
            new ModelProto { ID = StorageModel, prefabDesc = new PrefabDesc { isStorage = true, slotPoses = slots } },
            new ModelProto { ID = AssemblerModel, prefabDesc = new PrefabDesc { isAssembler = true, slotPoses = slots } },
            new ModelProto { ID = GeneratorModel, prefabDesc = new PrefabDesc { isPowerGen = true, slotPoses = slots } }
        };
        // Indexed by model id rather than by list order, so lookups by ID work directly.
        var modelArray = new ModelProto[600];
        foreach (ModelProto model in models) modelArray[model.ID] = model;
        LDB.models = new ModelProtoSet { dataArray = models.ToArray(), modelArray = modelArray };
        LDB.items = new ProtoSet<ItemProto> {
            dataArray = new[] {
                new ItemProto { ID = SorterItem, name = "Sorter" }, new ItemProto { ID = StorageItem, name = "Storage box" },
                new ItemProto { ID = BeltItem, name = "Conveyor belt" }, new ItemProto { ID = AssemblerItem, name = "Assembler" },
                new ItemProto { ID = GeneratorItem, name = "Fuel generator" }
            }
        };
        LDB.signals = new ProtoSet<SignalProto> {
            dataArray = new[] { new SignalProto { ID = 703, IconPath = "Icons/Signal/signal-703", iconSprite = new Sprite { name = "signal-703" } } }
        };
        // Four rows, each left null.
        ItemProto.fuelNeeds = new int[4][];

        // Entity ids start at 1 (entityCursor), so at most 127 entities fit in these pools.
        const int entities = 128;
        Planet.factory = Factory;
        Planet.physics = new PlanetPhysics { planet = Planet, colChunks = new ColliderContainer[PlanetPhysics.ChunkBands * PlanetPhysics.ChunkSectors] };
        Planet.factoryModel = new FactoryModel { planet = Planet };
        Factory.planet = Planet;
        Factory.gameData = Data;
        Factory.entityPool = new EntityData[entities];
        Factory.entityRecycle = new int[entities];
        // Sixteen connection cells per entity, matching the 16 used as the stride in Link.
        Factory.entityConnPool = new int[entities * PlanetFactory.SlotsPerEntity];
        Factory.entityAnimPool = new AnimData[entities];
        Factory.entitySignPool = new SignData[entities];
        // Component slot 0 is never used: each Array.FindIndex search below starts at index 1.
        Factory.factorySystem = new FactorySystem {
            factory = Factory, planet = Planet, inserterPool = new InserterComponent[16], inserterPosePool = new InserterPose[16],
            assemblerPool = new AssemblerComponent[8], ejectorPool = new EjectorComponent[8], siloPool = new SiloComponent[8],
            labPool = new LabComponent[8]
        };
        Factory.factoryStorage = new FactoryStorage { storagePool = new StorageComponent[16] };
        Factory.transport = new PlanetTransport { stationPool = new StationComponent[8] };
        // A path cursor of 1 marks the pool as empty. AddBelt takes path 1 and moves the cursor to
        // 2.
        Factory.cargoTraffic = new CargoTraffic { beltPool = new BeltComponent[8], pathPool = new CargoPath[8], pathCursor = 1 };
        Factory.blockContainer = new BlockContainer();
        // Each bucket gets a fixed run of 8 cells, and AddEntity does not check that run, so one
        // bucket should hold at most 8 entities.
        int buckets = HashSystem.bucketCount, capacity = 8;
        Factory.hashSystemStatic = new HashSystem {
            hashPool = new int[buckets * capacity], hashRecycle = new int[buckets * capacity], bucketOffsets = new int[buckets + 1],
            bucketCursors = new int[buckets], bucketRecycleCursors = new int[buckets]
        };
        // Writes one offset more than the bucket count, so the last bucket's run also has an end.
        // For example, bucket 3 starts at cell 24 and ends at cell 32.
        for (int b = 0; b <= buckets; b++) Factory.hashSystemStatic.bucketOffsets[b] = b * capacity;
        // Network 0 is the fallback; network 1 has one node whose cover reaches every sorter below.
        var node = new PowerNetworkStructures.Node {
            id = 1, coverRadius2 = 1600f, consumers = new List<int>()
        };
        // Scales a surface point outward by 0.2. A point at distance 200 moves to 200.2, placing
        // the node just above the ground.
        Vector3 nodeAt = Surface(7.5f, 16f) * ((Radius + 0.2f) / Radius);
        (node.x, node.y, node.z) = (nodeAt.x, nodeAt.y, nodeAt.z);
        // Consumer ids start at 1. netCursor 2 means networks 0 and 1 are in use, and slot 2 of
        // netPool is left free.
        Factory.powerSystem = new PowerSystem {
            factory = Factory, planet = Planet, genPool = new PowerGeneratorComponent[8], consumerPool = new PowerConsumerComponent[16],
            consumerCursor = 1, nodePool = new PowerNodeComponent[4], netCursor = 2,
            netPool = new[] {
                new PowerNetwork { id = 0, nodes = new List<PowerNetworkStructures.Node>(), consumers = new List<int>() },
                new PowerNetwork { id = 1, nodes = new List<PowerNetworkStructures.Node> { node }, consumers = new List<int>() }, null
            }
        };
        Factory.powerSystem.nodePool[1] = new PowerNodeComponent { id = 1, networkId = 1 };
        // Sized like modelArray so that model ids index it directly.
        var manager = new GPUInstancingManager { activeFactory = Factory, objectRenderers = new InstanceRenderer[600] };
        // The instance cursor starts at 1. AddSorter takes each sorter's modelId from this cursor.
        manager.objectRenderers[SorterModel] = new InserterRenderer {
            manager = manager, objectDesc = sorterDesc, instPool = new GPUOBJECT[16], pose2Pool = new ADDPOSE[16], instCursor = 1
        };
        Planet.factoryModel.gpuiManager = manager;
        // Both the disk array and the buffer have 16 entries, indexed by consumer id.
        Planet.factoryModel.powerSystemRenderer = new PowerSystemRenderer {
            powerSystem = Factory.powerSystem, consumerArr = new PowerDiskRD[16], consumerBuffer = new ComputeBuffer(16, 16)
        };

        // C# evaluates arguments left to right, so ids follow call order. For Main, the pick box
        // becomes entity 1, the insert box entity 2 and the sorter entity 3. Every row keeps the
        // pick end at x 5.5 and the insert end at x 9.5, and rows are 8 apart in y.
        Main = AddSorter(AddStorage(Surface(5.5f, 0f)), 3, 0, AddStorage(Surface(9.5f, 0f)), 9, 0f, warning: true);
        // The sorter picks from slot 4 of the belt and inserts into the assembler, so
        // SetInserterInsertTarget sets careNeeds for this row.
        Belt = AddSorter(AddBelt(Surface(5.5f, 8f)), 4, 0, AddAssembler(Surface(9.5f, 8f)), 9, 8f);
        int firstGenerator = AddGenerator(Surface(5.5f, 16f), 1), secondGenerator = AddGenerator(Surface(9.5f, 16f), 3);
        // The pick offset is the second generator's generator id. With both generators fresh, the
        // first takes generator slot 1 and the second slot 2, so the offset is 2.
        Generators = AddSorter(firstGenerator, 3, (short)Factory.entityPool[secondGenerator].powerGenId, secondGenerator, 9, 16f);
        Busy = AddSorter(AddStorage(Surface(5.5f, 24f)), 3, 0, AddStorage(Surface(9.5f, 24f)), 9, 24f);
        // A ref into the pool, so the assignments below change the stored sorter rather than a
        // copy.
        ref InserterComponent busy = ref Factory.factorySystem.inserterPool[Busy.Inserter];
        (busy.filter, busy.itemId, busy.itemCount, busy.itemInc, busy.stage, busy.time) = (1101, 1101, 2, 4, EInserterStage.Sending, 5000);
        Refused = AddSorter(AddGenerator(Surface(5.5f, 32f), 1), 3, 0, AddStorage(Surface(9.5f, 32f)), 9, 32f);
        // Runs last, because the window opens on Main, which must exist by then.
        BuildUi();
    }

    /// <summary>A point of the planet's surface, x east and y north of the point (0, 0, Radius).</summary>
    internal static Vector3 Surface(float x, float y) => new Vector3(x, y, MathF.Sqrt(Radius * Radius - x * x - y * y));

    /// <summary>
    /// The forward axis points east (x) and the up axis along the surface normal. alt is the
    /// distance from the planet's centre.
    /// </summary>
    int AddEntity(short item, short model, Vector3 pos) {
        var entity = new EntityData {
            protoId = item, modelIndex = model, pos = pos, rot = Quaternion.LookRotation(new Vector3(1f, 0f, 0f), pos.normalized),
            alt = pos.magnitude
        };
        entity.simpleHash.InitHashBits(pos.x, pos.y, pos.z);
        // EntityData is a struct, so later changes go through entityPool[id] rather than through
        // the local copy.
        int id = Factory.AddEntityData(entity);
        HashSystem hash = Factory.hashSystemStatic;
        // The slot is the bucket's cursor, taken and then incremented. The first entity in a
        // bucket gets slot 0.
        int bucket = hash.GetBucketIdxAtPoint(pos), slot = hash.bucketCursors[bucket]++;
        hash.hashPool[hash.bucketOffsets[bucket] + slot] = id;
        // Packs the bucket above bit 22 and the slot below it. For example, bucket 5 and slot 2
        // give (5 << 22) | 2 = 20971522.
        Factory.entityPool[id].hashAddress = (bucket << 22) | slot;
        return id;
    }

    int AddStorage(Vector3 pos) {
        int id = AddEntity(StorageItem, StorageModel, pos);
        // Finds the first empty storage slot from index 1. If the pool is full, FindIndex returns
        // -1 and the store on the next line throws.
        int storage = Array.FindIndex(Factory.factoryStorage.storagePool, 1, s => s == null);
        Factory.factoryStorage.storagePool[storage] = new StorageComponent { id = storage, entityId = id };
        Factory.entityPool[id].storageId = storage;
        return id;
    }

    int AddAssembler(Vector3 pos) {
        int id = AddEntity(AssemblerItem, AssemblerModel, pos);
        // Always uses assembler slot 1, so a world holds one assembler.
        Factory.factorySystem.assemblerPool[1] = new AssemblerComponent { id = 1, entityId = id };
        Factory.entityPool[id].assemblerId = 1;
        return id;
    }

    int AddGenerator(Vector3 pos, short fuelMask) {
        int id = AddEntity(GeneratorItem, GeneratorModel, pos);
        PowerGeneratorComponent[] pool = Factory.powerSystem.genPool;
        // An id of 0 marks a free generator slot. The search starts at 1.
        int generator = Array.FindIndex(pool, 1, g => g.id == 0);
        pool[generator] = new PowerGeneratorComponent { id = generator, entityId = id, fuelMask = fuelMask };
        Factory.entityPool[id].powerGenId = generator;
        return id;
    }

    /// <summary>A belt on a 50-point cargo path; the sorter's sample is point 22.</summary>
    int AddBelt(Vector3 pos) {
        // Model index 0: no model proto or renderer is registered for belts.
        int id = AddEntity(BeltItem, 0, pos);
        var path = new CargoPath { id = 1, pathLength = 50, pointPos = new Vector3[50], pointRot = new Quaternion[50], belts = new List<int> { 1 } };
        // Spaces the points 0.1 apart in y so that point 22 sits exactly at pos. For example,
        // point 20 is 0.2 below it.
        for (int i = 0; i < 50; i++) (path.pointPos[i], path.pointRot[i]) = (pos + new Vector3(0f, (i - 22) * 0.1f, 0f), Quaternion.identity);
        Factory.cargoTraffic.pathPool[1] = path;
        Factory.cargoTraffic.pathCursor = 2;
        // The belt covers path points 20 to 24, and its pivot is 2 into that segment, which gives
        // point 22.
        Factory.cargoTraffic.beltPool[1] = new BeltComponent { id = 1, entityId = id, segPathId = 1, segIndex = 20, segLength = 5, segPivotOffset = 2 };
        Factory.entityPool[id].beltId = 1;
        return id;
    }

    /// <summary>A grade-1 sorter in row y, its body at the pick end and its end at the insert end, with every
    /// record the game keeps for it: links, component and pose, animation, sign, collider, power consumer,
    /// render rows and power disk.</summary>
    Sorter AddSorter(int pick, int pickSlot, short pickOffset, int insert, int insertSlot, float y, bool warning = false) {
        // The body sits at x 6.8 and the end at x 8.3 in the same row, so the arm spans about 1.5
        // units eastward.
        Vector3 pos = Surface(6.8f, y), end = Surface(8.3f, y), axis = end - pos;
        int id = AddEntity(SorterItem, SorterModel, pos);
        ref EntityData entity = ref Factory.entityPool[id];
        // Replaces AddEntity's east-facing rotation so that forward runs along the arm, from body
        // to end.
        entity.rot = Quaternion.LookRotation(axis, pos.normalized);
        FactorySystem system = Factory.factorySystem;
        // An id of 0 marks a free sorter slot.
        int inserter = Array.FindIndex(system.inserterPool, 1, s => s.id == 0);
        // Taken and then incremented, so Main, the first sorter, gets consumer 1.
        int consumer = Factory.powerSystem.consumerCursor++;
        entity.inserterId = inserter;
        entity.powerConId = consumer;
        system.inserterPool[inserter] = new InserterComponent { id = inserter, entityId = id, pcId = consumer, grade = 1 };
        system.inserterPosePool[inserter] = new InserterPose { pos2 = end, rot2 = Quaternion.LookRotation(axis, end.normalized) };
        // The pick end stores the typed target, the offset and the end kind (t1 is 0 for a belt
        // and 1 otherwise).
        system.SetInserterPickTarget(inserter, pick, pickOffset);
        system.SetInserterInsertTarget(inserter, insert, 0);
        // Sorter slot 1 is the pick side, whose cell is marked as input. Slot 0 is the insert
        // side, whose cell is marked as output.
        Link(id, 1, pick, pickSlot, false);
        Link(id, 0, insert, insertSlot, true);
        Factory.entityAnimPool[id] = new AnimData { state = 1, time = 0.25f, prepare_length = 0.5f };
        Factory.entitySignPool[id].Reset(pos, entity.rot, SignHeight, 1f);

        // Needs the pose already stored, because the box stretches from the body to pos2.
        ColliderData collider = BindSorterCollider(id, entity, system.inserterPosePool[inserter]);
        int chunk = PlanetPhysics.HashPhysBlock(collider.pos);
        // Makes a chunk's container on first use, with 16 cells and its cursor at 1.
        ColliderContainer container = Planet.physics.colChunks[chunk] ??= new ColliderContainer { colliderPool = new ColliderData[16], cursor = 1 };
        // Packs the chunk above bit 20 and the cell below it. For example, chunk 3 and cell 1 give
        // 3145729.
        entity.colliderId = (chunk << 20) | container.cursor;
        container.colliderPool[container.cursor++] = collider;

        PowerSystem power = Factory.powerSystem;
        power.consumerPool[consumer] = new PowerConsumerComponent { id = consumer, entityId = id, networkId = 1, plugPos = pos, plugAlt = pos.magnitude };
        // Lists the consumer both on network 1 and on that network's single node.
        power.netPool[1].consumers.Add(consumer);
        power.netPool[1].nodes[0].consumers.Add(consumer);
        PowerSystemRenderer disks = Planet.factoryModel.powerSystemRenderer;
        disks.consumerArr[consumer] = new PowerDiskRD { x = pos.x, y = pos.y, z = pos.z, netId = 1 };
        // Uploads only this consumer's entry, copying array index consumer to buffer index
        // consumer.
        disks.consumerBuffer.SetData(disks.consumerArr, consumer, consumer, 1);
        InstanceRenderer renderer = Planet.factoryModel.gpuiManager.objectRenderers[SorterModel];
        // The renderer's instance cursor gives the entity its modelId, and the instance records
        // which entity it draws.
        entity.modelId = renderer.instCursor++;
        renderer.instPool[entity.modelId].objId = id;
        Planet.factoryModel.gpuiManager.AlterModel(SorterModel, entity.modelId, id, pos, entity.rot, true);
        // Only Main passes warning. Any other sorter passing it would reuse warning slot 1.
        if (warning) {
            entity.warningId = 1;
            Data.warningSystem.warningPool[1] = new WarningData {
                id = 1, objectId = id, astroId = Planet.id, factoryId = Factory.index, localPos = pos + pos.normalized * SignHeight
            };
        }
        return new Sorter(id, inserter, pick, insert);
    }

    /// <summary>The game's point-selection box for a sorter: centred between its ends, its forward axis from
    /// body to end, stretched over that span.</summary>
    ColliderData BindSorterCollider(int id, EntityData entity, InserterPose pose) {
        // Adds the up axes of body and end and normalizes the sum later, so the box leans halfway
        // between the two.
        Vector3 up = entity.rot * Vector3.up + pose.rot2 * Vector3.up;
        ColliderData template = sorterCollider;
        // Half the span plus the template's depth, never below 0.1. For Main, the span is about
        // 1.5, giving about 0.75 + 0.115 = 0.865.
        template.ext.z = Mathf.Max(0.1f, Vector3.Distance(pose.pos2, entity.pos) * 0.5f + template.ext.z);
        return template.BindToObject(id, 0, EObjectType.Entity, Vector3.Lerp(entity.pos, pose.pos2, 0.5f),
            Quaternion.LookRotation(pose.pos2 - entity.pos, up.normalized));
    }

    /// <summary>Links a slot of the sorter with a slot of another entity, both cells pointing at each other.</summary>
    void Link(int sorter, int sorterSlot, int other, int otherSlot, bool sorterOutput) {
        int[] cells = Factory.entityConnPool;
        // The other entity's id goes in bits 0 to 23, its slot at bit 24, and bit 29 marks an
        // input cell. For Main's insert link, cells[3 * 16 + 0] becomes 2 | (9 << 24) = 150994946
        // and cells[2 * 16 + 9] becomes 3 | (1 << 29) = 536870915.
        cells[sorter * 16 + sorterSlot] = other | (otherSlot << 24) | (sorterOutput ? 0 : 1 << 29);
        cells[other * 16 + otherSlot] = sorter | (sorterSlot << 24) | (sorterOutput ? 1 << 29 : 0);
    }

    void BuildUi() {
        var root = new GameObject("UI Root", typeof(RectTransform));
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
        // UIGame and the tips sit on the root object itself. The tips then use the root's 1920 by
        // 1080 rect as their panel.
        UIRoot.instance = root.AddComponent<UIRoot>();
        UIRoot.instance.uiGame = root.AddComponent<UIGame>();
        UIRoot.instance.uiGame.active = true;
        UIGeneralTips tips = root.AddComponent<UIGeneralTips>();
        (tips.inited, tips.active, tips.tipPanelRect) = (true, true, (RectTransform)root.transform);
        tips.realtimeTipPrefab = new GameObject("Tip Prefab").AddComponent<UIRealtimeTip>();
        UIRoot.instance.uiGame.generalTips = tips;
        UIDialogGroup.Instance = new GameObject("Dialog Group").AddComponent<UIDialogGroup>();

        Window = OpenWindow(Main);
    }

    /// <summary>A sorter window under the UI root, showing the sorter.</summary>
    internal UIInserterWindow OpenWindow(Sorter sorter) {
        var font = new Font { name = "stock" };
        var windowObject = new GameObject("Sorter Window", typeof(RectTransform));
        RectTransform host = (RectTransform)windowObject.transform;
        // With worldPositionStays false, the window keeps its own local layout under the root.
        host.SetParent(UIRoot.instance.transform, false);
        host.sizeDelta = new Vector2(300f, 220f);
        UIInserterWindow window = windowObject.AddComponent<UIInserterWindow>();
        window.windowTrans = host;
        window.titleText = AddText(host, "Title", font, "Sorter Mk.I");
        ((RectTransform)window.titleText.transform).anchoredPosition = new Vector2(16f, -20f);
        var filterRow = new GameObject("Filter", typeof(RectTransform));
        filterRow.transform.SetParent(host, false);
        // The sprite has a 4-unit border on each side for sliced drawing.
        filterRow.AddComponent<Image>().sprite = new Sprite { name = "filter-row", border = new Vector4(4f, 4f, 4f, 4f) };
        window.filterText = AddText((RectTransform)filterRow.transform, "Filter Text", font, "No filter");
        window.factory = Factory;
        window.factorySystem = Factory.factorySystem;
        window.inserterId = sorter.Inserter;
        // Opened only after its factory, factory system and sorter id are filled in.
        window._OnOpen();
        return window;
    }

    static Text AddText(RectTransform parent, string name, Font font, string text) {
        var textObject = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)textObject.transform;
        rect.SetParent(parent, false);
        // Anchored to the parent's top-left corner, with the pivot at the left middle, so
        // anchoredPosition measures from that corner.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(200f, 20f);
        Text label = textObject.AddComponent<Text>();
        (label.font, label.text) = (font, text);
        return label;
    }

    /// <summary>Loads the plug-in as BepInEx does, whose Awake refuses the stand-in game assembly, then starts
    /// it behind that build check.</summary>
    internal Plugin Load() {
        PluginHost = new GameObject("BepInEx_Manager");
        Plugin = PluginHost.AddComponent<Plugin>();
        // Registered under the plug-in's GUID, so a GUID lookup in PluginInfos finds this
        // instance.
        Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Instance = Plugin };
        Console.WriteLine("[host] the stand-in game assembly cannot match the pinned build; starting the plug-in behind that check");
        // Installs the hooks directly with the plug-in's own settings. Program reads
        // LiveHooksInstalled after Dispose to show what unloading left.
        Plugin.InstallHooks(Plugin.Settings);
        return Plugin;
    }

    /// <summary>One UI frame: the open sorter window updates, then every plug-in's LateUpdate runs.</summary>
    internal void Frame() {
        // The window's update runs before the plug-in's LateUpdate, the same order as in one Unity
        // frame.
        if (Window.active) Window._OnUpdate();
        // Sends LateUpdate to every component on the host. It is skipped when PluginHost is unset.
        if (PluginHost) PluginHost.SendMessage("LateUpdate");
    }

    /// <summary>One game tick, then a UI frame.</summary>
    internal void LogicFrame() {
        // The tick runs first, so the plug-in's LateUpdate sees its result. Program repeats this
        // at most 10 times while a reversal is pending.
        Logic.LogicFrame();
        Frame();
    }

    /// <summary>
    /// Null while the window has no child with that name. Program runs one Frame before reading it.
    /// </summary>
    internal Button FlipButton => Window.windowTrans.Find("SorterReverser Reverse Button")?.GetComponent<Button>();

    /// <summary>Unloads the plug-in, as Unity destroys its GameObject when the game quits.</summary>
    public void Dispose() {
        // Destroying the host also removes the Plugin component on it.
        if (PluginHost) UnityEngine.Object.Destroy(PluginHost);
    }
}
