// The Main scene's home part: the editor manager with its five editing zones and their cameras, the
// HQ with its three upgrade stages, the upgrade terminal and its rings, the HQ3 room (walls, roof,
// bed, wall photos) and the editor bush manager, with the references the scene held; and the
// editor's cards for the catalogue.
using System.Collections.Generic;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static readonly Vector3 HQCenter = new Vector3(-60f, 0f, -60f);

        static partial void BuildHome()
        {
            // The HQ: three stages side by side under one parent (the terminal finds HQ-003 next to
            // the basic stage), the terminal with its resource rings, and the stage-3 room.
            var stages = new GameObject("HQ Stages").transform;
            stages.position = HQCenter;
            var basic = HomeChild("HQ-001", stages);
            var level2 = HomeChild("HQ-002", stages);
            var hq3 = HomeChild("HQ-003", stages);
            level2.SetActive(false); hq3.SetActive(false);

            var terminalObject = new GameObject("HQ Terminal") { tag = "HQUpgradeTerminal" };
            terminalObject.transform.position = HQCenter + new Vector3(0f, 0f, -8f);
            var terminalBox = terminalObject.AddComponent<BoxCollider>();
            terminalBox.center = new Vector3(0f, 1f, 0f); terminalBox.size = new Vector3(1.5f, 2f, 1f);
            HomeChild("Outline", terminalObject.transform);
            // Its storage chest opens while the terminal's hand is up.
            var chest = HomeChild("StorageChest", terminalObject.transform).AddComponent<Animator>();
            var tools = Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
            if (tools != null) tools.HQTerminal = chest;
            var terminal = terminalObject.AddComponent<HQUpgradeTerminal>();
            terminal.upgradeData = ScriptableObject.CreateInstance<HQUpgradeData>();
            terminal.basic = basic; terminal.level2 = level2; terminal.level3 = hq3;
            terminal.HQUpgradeCamera = HomeChild("HQUpgradeCamera", terminalObject.transform);
            terminal.HQUpgradeCamera.AddComponent<CinemachineCamera>();
            terminal.HQUpgradeCamera.SetActive(false);
            var rings = new GameObject("HQ Terminal Progress", typeof(RectTransform));
            rings.transform.SetParent(terminalObject.transform, false);
            var sliders = new Slider[3];
            for (int i = 0; i < 3; i++)
            {
                var ring = new GameObject(new[] { "Logs", "Coal", "Coins" }[i], typeof(RectTransform));
                ring.transform.SetParent(rings.transform, false);
                sliders[i] = new GameObject("Slider", typeof(RectTransform)).AddComponent<Slider>();
                sliders[i].transform.SetParent(ring.transform, false);
            }
            terminal.logsSlider = sliders[0]; terminal.coalSlider = sliders[1]; terminal.coinsSlider = sliders[2];

            // The editing zones: the player camp (south of the meadow), the HQ's left and right
            // fields, its front garden and the walkable HQ3 room.
            var camp = HomeZone("PlayerBaseEditorZone", WorldEditorArea.Home, false, new Vector3(-10f, 0f, -24f), new Vector3(16f, 6f, 16f));
            var left = HomeZone("LeftZone", WorldEditorArea.HQLeft, false, HQCenter + new Vector3(-14f, 0f, 0f), new Vector3(10f, 6f, 14f));
            var right = HomeZone("HQRight", WorldEditorArea.HQRight, false, HQCenter + new Vector3(14f, 0f, 0f), new Vector3(10f, 6f, 14f));
            var garden = HomeZone("HQ Front Garden", WorldEditorArea.HQInterior, false, HQCenter + new Vector3(0f, 0f, -11f), new Vector3(18f, 6f, 10f));
            var room = HomeZone("HQInterior", WorldEditorArea.HQInterior, true, HQCenter, new Vector3(10f, 4f, 10f));
            room.transform.SetParent(hq3.transform, true);

            // The room's walls and roof (unit cubes scaled to size), its bed and sleep cameras.
            var view = room.gameObject.AddComponent<HQInteriorEditorView>();
            room.interiorView = view;
            var backWall = HomeBlock("Body_Back", hq3.transform, HQCenter + new Vector3(0f, 2f, 5.1f), new Vector3(10f, 4f, .2f));
            view.walls = new[] {
                backWall,
                HomeBlock("Body_Left", hq3.transform, HQCenter + new Vector3(-5.1f, 2f, 0f), new Vector3(.2f, 4f, 10f)),
                HomeBlock("Body_Right", hq3.transform, HQCenter + new Vector3(5.1f, 2f, 0f), new Vector3(.2f, 4f, 10f)) };
            view.ceiling = new[] { HomeBlock("Roof", hq3.transform, HQCenter + new Vector3(0f, 4.1f, 0f), new Vector3(10.4f, .2f, 10.4f)) };
            var bed = HomeBlock("Bed", hq3.transform, HQCenter + new Vector3(3f, .3f, 3f), new Vector3(1.2f, .6f, 2f)).gameObject;
            bed.tag = "SleepZone";
            bed.AddComponent<BoxCollider>();
            HomeChild("InnerCam", bed.transform).AddComponent<CinemachineCamera>().gameObject.SetActive(false);
            HomeChild("CameraComp", bed.transform).AddComponent<CinemachineCamera>().gameObject.SetActive(false);

            // The two wall photo slots on the back wall, facing into the room; each frame hangs
            // from its own anchor, which pinning moves.
            var photos = new GameObject("HQWallPhotoDisplay").AddComponent<HQWallPhotoDisplay>();
            photos.hq3 = hq3; photos.interior = room;
            photos.gallery = Object.FindAnyObjectByType<PolaroidPhotoManager>(FindObjectsInactive.Include);
            photos.wallMap = HomeChild("EditorWallMap", backWall.transform).transform;
            photos.frames = new SpriteRenderer[2]; photos.photographs = new SpriteRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                var anchor = HomeChild("Photo Anchor " + i, hq3.transform);
                anchor.transform.position = HQCenter + new Vector3(i == 0 ? -2f : 2f, 2f, 4.95f);
                photos.frames[i] = HomeChild("Frame", anchor.transform).AddComponent<SpriteRenderer>();
                photos.photographs[i] = HomeChild("Photo", anchor.transform).AddComponent<SpriteRenderer>();
            }

            // The editor: zone list, cameras and bounds named by the editor, the hand label and the
            // framing HUD.
            var editor = new GameObject("HomeEditorManager").AddComponent<HomeEditorManager>();
            editor.allZones = new List<ZoneEditor> { camp, left, right, garden, room };
            editor.PlayerBaseEditorCam = camp.editorCamera;
            editor.HQEditorCamLeft = left.editorCamera;
            editor.HQEditorCamRight = right.editorCamera;
            editor.PlayerBaseColliderBounds = camp.zoneBounds;
            editor.LeftHQColliderBounds = left.zoneBounds;
            editor.RightHQColliderBounds = right.zoneBounds;
            editor.EditorSpawnPoint = camp.spawnPoint;
            editor.CameraEditorFramingShow = new GameObject[0];
            var hud = HudCanvas != null ? HudCanvas.transform : null;
            editor.InventoryHandLabel = new GameObject("InventoryHandLabel", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            editor.InventoryHandLabel.transform.SetParent(hud, false);
            editor.pictureFrameHUD = new GameObject("PictureFrameHUD", typeof(RectTransform));
            editor.pictureFrameHUD.transform.SetParent(hud, false);
            editor.pictureFrameHUD.SetActive(false);

            new GameObject("EditorInteractiveManager").AddComponent<EditorInteractiveManager>();
        }

        // The home editor's cards, for the catalogue: the clothing line for the camp (the id the
        // editor gives authored clothing lines), standing furniture with its editor prefab, and
        // three picture frames for the HQ3 walls, each showing its photo on its glass part.
        static CardID[] HomeEditorCards()
        {
            var line = Card(95, "Clothing Line", CardID.CardType.Editor);
            line.editorGroup = CardID.EditorGroup.Furniture;
            line.itemSupport = CardID.ItemSupport.CannotSupportItems;
            line.ConfigureEditorPlacement(CardID.EditorEnvironment.OutdoorOnly, CardID.EditorSurface.FloorOrGround, CardID.EditorStacking.Stackable);
            line.editorPrefab = Host.Prefab("ClothingLine", go =>
            {
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 1f, 0f); box.size = new Vector3(2f, 2f, .4f);
                go.AddComponent<PlacedObject>();
                HomeBlock("Model", go.transform, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, .4f));
                HomeChild("Outline", go.transform).SetActive(false);
                // Its proximity shell, clear of the ground, turns red while it overlaps furniture
                // on the Default layer.
                var shell = HomeBlock("Proximity", go.transform, new Vector3(0f, 1.05f, 0f), new Vector3(2.2f, 1.9f, .6f));
                shell.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                shell.gameObject.AddComponent<BoxCollider>().isTrigger = true;
                shell.gameObject.AddComponent<PlacementProximity>().placementBlockLayers = 1;
            });
            var cards = new List<CardID> { line };
            foreach (var (id, prefab, glass) in new[] { (171, "Frame1", "Body_06"), (172, "Frame2", "Body_05"), (173, "Frame3", "frame2") })
            {
                var frame = Card(id, "Picture " + prefab, CardID.CardType.Editor);
                frame.editorGroup = CardID.EditorGroup.WallArt;
                frame.itemSupport = CardID.ItemSupport.CannotSupportItems;
                frame.ConfigureEditorPlacement(CardID.EditorEnvironment.IndoorOnly, CardID.EditorSurface.Wall, CardID.EditorStacking.Stackable);
                frame.editorPrefab = Host.Prefab(prefab, go =>
                {
                    go.AddComponent<BoxCollider>().size = new Vector3(.6f, .6f, .06f);
                    go.AddComponent<PlacedObject>();
                    HomeBlock("Model", go.transform, Vector3.zero, new Vector3(.6f, .6f, .06f));
                    HomeChild(glass, go.transform).AddComponent<MeshFilter>().sharedMesh =
                        new Mesh { name = glass, bounds = new Bounds(Vector3.zero, new Vector3(.5f, .5f, .02f)) };
                    HomeChild("Outline", go.transform).SetActive(false);
                });
                cards.Add(frame);
            }
            return cards.ToArray();
        }

        static GameObject HomeChild(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        static Renderer HomeBlock(string name, Transform parent, Vector3 position, Vector3 size)
        {
            var go = HomeChild(name, parent);
            go.transform.position = position;
            go.transform.localScale = size;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one);
            return renderer;
        }

        static ZoneEditor HomeZone(string id, WorldEditorArea area, bool indoor, Vector3 center, Vector3 size)
        {
            var zone = new GameObject("Zone " + id) { tag = "EditorZone", layer = LayerMask.NameToLayer("EditorZone") }.AddComponent<ZoneEditor>();
            zone.transform.position = center;
            zone.zoneID = id; zone.editArea = area; zone.indoorOnly = indoor;
            zone.zoneBounds = zone.gameObject.AddComponent<BoxCollider>();
            zone.zoneBounds.isTrigger = true;
            // The box's bottom face is the zone floor.
            zone.zoneBounds.center = new Vector3(0f, size.y / 2f, 0f);
            zone.zoneBounds.size = size;
            zone.spawnPoint = HomeChild("Spawn", zone.transform).transform;
            zone.spawnPoint.localPosition = new Vector3(0f, .5f, 0f);
            zone.editorCamera = HomeChild("Editor Camera", zone.transform);
            zone.editorCamera.transform.localPosition = new Vector3(0f, size.y + 4f, -size.z);
            zone.editorCamera.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
            zone.editorCamera.AddComponent<CinemachineCamera>();
            zone.editorCamera.SetActive(false);
            zone.Outline = HomeChild("Outline", zone.transform);
            zone.Outline.SetActive(false);
            return zone;
        }
    }
}
