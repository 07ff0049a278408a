/*
 * Plays game sound effects through the scene's soundManager and a CardenSfxVoices component
 * attached to the same GameObject. Each named Play method first checks that the game is running,
 * that time scale is above zero and that a manager exists. It then makes sure the manager's sound
 * list holds an entry for its group with a clip, loading that clip from Resources on first need
 * and caching it in a static field. Finally it hands the group name to PlayGroup. The numeric-id
 * methods and the card navigation method skip registration and go straight to the voices
 * component. Find maps a numeric id to a group name and searches the manager's list.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class CardenSfx
    {
        /// <summary>
        /// Caches the group name built for each numeric id in Find, so the string is formatted only
        /// once per id. It is static and is never cleared, so it holds one entry for every distinct
        /// id ever looked up.
        /// </summary>
        static readonly Dictionary<int, string> cueGroupIds = new Dictionary<int, string>();
        /// <summary>
        /// Clips loaded lazily by the named Play methods. They are static, so after a manager is
        /// replaced a method can add its entry again from the cached clip without another
        /// Resources.Load.
        /// </summary>
        static AudioClip waterRefillClip, letterStampSelectionClip, letterStampPressClip, chestOpenClip, dirtDepositClip, placementPoofClip, treeRegrowthClip, stoneLootLandingClip, editorDeniedClip, chestCloseClip, wakeUpClip, editorPickupClip, editorRemoveClip, gateLatchClip, filmReloadClip, cameraNoFilmClip, photoDeleteClip, radioIncomingClip, galleryFullClip, waterCanEmptyClip, stumpClearingLimitClip, plantingDeniedClip, locatorActivatedClip;
        /// <summary>
        /// Follows the same pattern as the other named Play methods; they differ only in group
        /// name, resource path, label, whether a position is passed and the debounce flag.
        /// </summary>
        public static void PlayLocatorActivated()
        {
            // Returns without sound when not in play mode, when time scale is zero or below (for
            // example while paused), or when no soundManager instance exists.
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            // Creates the list if it is missing, so the Exists check and Add below never run on
            // null.
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            // An entry only counts if it has a clip. A matching entry with a null clip does not
            // stop a second entry from being added. If the resource cannot be loaded, the method
            // returns silently and nothing plays.
            if (!manager.sounds.Exists(s => s != null && s.groupId == "LocatorActivated" && s.clip != null)) { if (locatorActivatedClip == null) locatorActivatedClip = Resources.Load<AudioClip>("Audio/UI/LocatorActivated"); if (locatorActivatedClip == null) return; manager.sounds.Add(new Sound { name = "Locator activated - approved candidate 44", groupId = "LocatorActivated", clip = locatorActivatedClip, volume = 1f, pitch = 1f }); }
            // Debounce is true here, as in the other denial and limit cues. That flag is passed
            // unchanged to CardenSfxVoices.PlayGroup.
            PlayGroup("LocatorActivated", null, 1f, 1f, true);
        }
        public static void PlayPlantingDenied()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "PlantingDenied" && s.clip != null)) { if (plantingDeniedClip == null) plantingDeniedClip = Resources.Load<AudioClip>("Audio/UI/PlantingDenied"); if (plantingDeniedClip == null) return; manager.sounds.Add(new Sound { name = "Planting denied - approved candidate 42", groupId = "PlantingDenied", clip = plantingDeniedClip, volume = 1f, pitch = 1f }); }
            PlayGroup("PlantingDenied", null, 1f, 1f, true);
        }
        public static void PlayStumpClearingLimit()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "StumpClearingLimit" && s.clip != null)) { if (stumpClearingLimitClip == null) stumpClearingLimitClip = Resources.Load<AudioClip>("Audio/UI/StumpClearingLimit"); if (stumpClearingLimitClip == null) return; manager.sounds.Add(new Sound { name = "Stump clearing limit - approved candidate 41", groupId = "StumpClearingLimit", clip = stumpClearingLimitClip, volume = 1f, pitch = 1f }); }
            PlayGroup("StumpClearingLimit", null, 1f, 1f, true);
        }
        public static void PlayWaterCanEmpty()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "WaterCanEmpty" && s.clip != null)) { if (waterCanEmptyClip == null) waterCanEmptyClip = Resources.Load<AudioClip>("Audio/Interactions/WaterCanEmpty"); if (waterCanEmptyClip == null) return; manager.sounds.Add(new Sound { name = "Watering can empty - approved candidate 39", groupId = "WaterCanEmpty", clip = waterCanEmptyClip, volume = 1f, pitch = 1f }); }
            PlayGroup("WaterCanEmpty", null, 1f, 1f, true);
        }
        public static void PlayGalleryFull()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "GalleryFull" && s.clip != null)) { if (galleryFullClip == null) galleryFullClip = Resources.Load<AudioClip>("Audio/UI/GalleryFull"); if (galleryFullClip == null) return; manager.sounds.Add(new Sound { name = "Gallery full - approved candidate 38", groupId = "GalleryFull", clip = galleryFullClip, volume = 1f, pitch = 1f }); }
            PlayGroup("GalleryFull", null, 1f, 1f, true);
        }
        public static void PlayRadioIncoming()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "RadioIncoming" && s.clip != null)) { if (radioIncomingClip == null) radioIncomingClip = Resources.Load<AudioClip>("Audio/Interactions/RadioIncoming"); if (radioIncomingClip == null) return; manager.sounds.Add(new Sound { name = "Incoming radio call - approved candidate 35", groupId = "RadioIncoming", clip = radioIncomingClip, volume = 1f, pitch = 1f }); }
            // Unlike the cues above, this one passes debounce false.
            PlayGroup("RadioIncoming", null, 1f, 1f, false);
        }
        public static void PlayPhotoDelete()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "PhotoDelete" && s.clip != null)) { if (photoDeleteClip == null) photoDeleteClip = Resources.Load<AudioClip>("Audio/UI/PhotoDelete"); if (photoDeleteClip == null) return; manager.sounds.Add(new Sound { name = "Photo deletion - approved candidate 33", groupId = "PhotoDelete", clip = photoDeleteClip, volume = 1f, pitch = 1f }); }
            PlayGroup("PhotoDelete", null, 1f, 1f, false);
        }
        public static void PlayCameraNoFilm()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "CameraNoFilm" && s.clip != null)) { if (cameraNoFilmClip == null) cameraNoFilmClip = Resources.Load<AudioClip>("Audio/Interactions/CameraNoFilm"); if (cameraNoFilmClip == null) return; manager.sounds.Add(new Sound { name = "Camera no film - approved candidate 32", groupId = "CameraNoFilm", clip = cameraNoFilmClip, volume = 1f, pitch = 1f }); }
            PlayGroup("CameraNoFilm", null, 1f, 1f, true);
        }
        public static void PlayFilmReload()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "FilmReload" && s.clip != null)) { if (filmReloadClip == null) filmReloadClip = Resources.Load<AudioClip>("Audio/Interactions/FilmReload"); if (filmReloadClip == null) return; manager.sounds.Add(new Sound { name = "Film replacement - approved candidate 31", groupId = "FilmReload", clip = filmReloadClip, volume = 1f, pitch = 1f }); }
            PlayGroup("FilmReload", null, 1f, 1f, false);
        }
        /// <summary>
        /// Positional cue. The caller's world position is passed on to PlayGroup. The
        /// non-positional cues pass null instead.
        /// </summary>
        public static void PlayGateLatch(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "GateLatch" && s.clip != null)) { if (gateLatchClip == null) gateLatchClip = Resources.Load<AudioClip>("Audio/Interactions/GateLatch"); if (gateLatchClip == null) return; manager.sounds.Add(new Sound { name = "Gate latch - approved candidate 30", groupId = "GateLatch", clip = gateLatchClip, volume = 1f, pitch = 1f }); }
            PlayGroup("GateLatch", position, 1f, 1f, false);
        }
        public static void PlayEditorRemove()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "EditorRemove" && s.clip != null)) { if (editorRemoveClip == null) editorRemoveClip = Resources.Load<AudioClip>("Audio/UI/EditorRemove"); if (editorRemoveClip == null) return; manager.sounds.Add(new Sound { name = "Editor removal - approved candidate 27", groupId = "EditorRemove", clip = editorRemoveClip, volume = 1f, pitch = 1f }); }
            PlayGroup("EditorRemove", null, 1f, 1f, false);
        }
        public static void PlayEditorPickup()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "EditorPickup" && s.clip != null)) { if (editorPickupClip == null) editorPickupClip = Resources.Load<AudioClip>("Audio/UI/EditorPickup"); if (editorPickupClip == null) return; manager.sounds.Add(new Sound { name = "Editor pickup - approved candidate 26", groupId = "EditorPickup", clip = editorPickupClip, volume = 1f, pitch = 1f }); }
            PlayGroup("EditorPickup", null, 1f, 1f, false);
        }
        public static void PlayWakeUp()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "WakeUpHappy" && s.clip != null)) { if (wakeUpClip == null) wakeUpClip = Resources.Load<AudioClip>("Audio/Interactions/WakeUpHappy"); if (wakeUpClip == null) return; manager.sounds.Add(new Sound { name = "Wake up - reversed happy candidate 23", groupId = "WakeUpHappy", clip = wakeUpClip, volume = 1f, pitch = 1f }); }
            PlayGroup("WakeUpHappy", null, 1f, 1f, false);
        }
        /// <summary>
        /// Closes a chest animator and plays the close sound through CardenAnimationSfx.WhenClosed
        /// rather than right away.
        /// </summary>
        public static void CloseTerminalChest(Animator animator)
        {
            // Does nothing when the animator is null or its Open parameter is already false. A
            // second call on a closed chest therefore neither toggles it nor queues another sound.
            if (animator == null || !animator.GetBool("Open")) return;
            // The Open bool is cleared before the callback is registered, so WhenClosed sees the
            // animator already heading toward its closed state.
            animator.SetBool("Open", false);
            // The lambda reads animator.transform.position when it runs, not when it is
            // registered, so the sound plays wherever the chest is at that moment.
            CardenAnimationSfx.WhenClosed(animator, "Open", () => PlayChestClose(animator.transform.position));
        }
        public static void PlayChestClose(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "ChestClose" && s.clip != null)) { if (chestCloseClip == null) chestCloseClip = Resources.Load<AudioClip>("Audio/Interactions/ChestClose"); if (chestCloseClip == null) return; manager.sounds.Add(new Sound { name = "Chest close - approved candidate 21", groupId = "ChestClose", clip = chestCloseClip, volume = 1f, pitch = 1f }); }
            PlayGroup("ChestClose", position, 1f, 1f, false);
        }
        public static void PlayEditorDenied()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "EditorDenied" && s.clip != null)) { if (editorDeniedClip == null) editorDeniedClip = Resources.Load<AudioClip>("Audio/UI/EditorDenied"); if (editorDeniedClip == null) return; manager.sounds.Add(new Sound { name = "Editor denied - approved candidate 15", groupId = "EditorDenied", clip = editorDeniedClip, volume = 1f, pitch = 1f }); }
            PlayGroup("EditorDenied", null, 1f, 1f, true);
        }
        public static void PlayStoneLootLanding(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "StoneLootLanding" && s.clip != null)) { if (stoneLootLandingClip == null) stoneLootLandingClip = Resources.Load<AudioClip>("Audio/Interactions/StoneLootLanding"); if (stoneLootLandingClip == null) return; manager.sounds.Add(new Sound { name = "Stone loot landing - approved candidate 13", groupId = "StoneLootLanding", clip = stoneLootLandingClip, volume = 1f, pitch = 1f }); }
            PlayGroup("StoneLootLanding", position, 1f, 1f, false);
        }
        public static void PlayTreeRegrowth(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "TreeRegrowth" && s.clip != null)) { if (treeRegrowthClip == null) treeRegrowthClip = Resources.Load<AudioClip>("Audio/Interactions/TreeRegrowth"); if (treeRegrowthClip == null) return; manager.sounds.Add(new Sound { name = "Tree regrowth - approved candidate 12", groupId = "TreeRegrowth", clip = treeRegrowthClip, volume = 1f, pitch = 1f }); }
            // The only positional cue here that passes debounce true.
            PlayGroup("TreeRegrowth", position, 1f, 1f, true);
        }
        public static void PlayPlacementPoof(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "PlacementRemovalPoof" && s.clip != null)) { if (placementPoofClip == null) placementPoofClip = Resources.Load<AudioClip>("Audio/Interactions/PlacementRemovalPoof"); if (placementPoofClip == null) return; manager.sounds.Add(new Sound { name = "Placement/removal poof - approved candidate 9", groupId = "PlacementRemovalPoof", clip = placementPoofClip, volume = 1f, pitch = 1f }); }
            PlayGroup("PlacementRemovalPoof", position, 1f, 1f, false);
        }
        public static void PlayDirtDeposit(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "DirtDeposit" && s.clip != null)) { if (dirtDepositClip == null) dirtDepositClip = Resources.Load<AudioClip>("Audio/Interactions/DirtDeposit"); if (dirtDepositClip == null) return; manager.sounds.Add(new Sound { name = "Dirt deposit - approved candidate 8", groupId = "DirtDeposit", clip = dirtDepositClip, volume = 1f, pitch = 1f }); }
            PlayGroup("DirtDeposit", position, 1f, 1f, false);
        }
        public static void PlayChestOpen(Vector3 position)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "ChestOpen" && s.clip != null)) { if (chestOpenClip == null) chestOpenClip = Resources.Load<AudioClip>("Audio/Interactions/ChestOpen"); if (chestOpenClip == null) return; manager.sounds.Add(new Sound { name = "Chest opening creak - approved candidate 6", groupId = "ChestOpen", clip = chestOpenClip, volume = 1f, pitch = 1f }); }
            PlayGroup("ChestOpen", position, 1f, 1f, false);
        }
        public static void PlayLetterStampPress()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "LetterStampPress" && s.clip != null)) { if (letterStampPressClip == null) letterStampPressClip = Resources.Load<AudioClip>("Audio/UI/LetterStampPress"); if (letterStampPressClip == null) return; manager.sounds.Add(new Sound { name = "Letter stamp press - approved candidate 3", groupId = "LetterStampPress", clip = letterStampPressClip, volume = 1f, pitch = 1f }); }
            PlayGroup("LetterStampPress", null, 1f, 1f, false);
        }
        public static void PlayLetterStampSelection()
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            if (!manager.sounds.Exists(s => s != null && s.groupId == "LetterStampSelection" && s.clip != null)) { if (letterStampSelectionClip == null) letterStampSelectionClip = Resources.Load<AudioClip>("Audio/UI/LetterStampSelection"); if (letterStampSelectionClip == null) return; manager.sounds.Add(new Sound { name = "Letter stamp selection - approved candidate 2", groupId = "LetterStampSelection", clip = letterStampSelectionClip, volume = 1f, pitch = 1f }); }
            PlayGroup("LetterStampSelection", null, 1f, 1f, false);
        }
        /// <summary>
        /// Written out long-hand, but with the same guard, registration and play steps as the
        /// one-line methods above.
        /// </summary>
        public static void PlayWaterRefill()
        {
            var manager = soundManager.Instance;
            if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            if (manager.sounds == null) manager.sounds = new List<Sound>();
            bool exists = manager.sounds.Exists(s => s != null && s.groupId == "WaterCanRefill" && s.clip != null);
            if (!exists)
            {
                if (waterRefillClip == null) waterRefillClip = Resources.Load<AudioClip>("Audio/Tools/WaterCanRefill");
                if (waterRefillClip == null) return;
                // Registered at volume 0.65 instead of 1, and the label has no numeric suffix. The
                // gain passed to PlayGroup is still 1.
                manager.sounds.Add(new Sound { name = "Water can refill", groupId = "WaterCanRefill", clip = waterRefillClip, volume = 0.65f, pitch = 1f });
            }
            PlayGroup("WaterCanRefill", null, 1f, 1f, false);
        }

        /// <summary>
        /// Plays a cue by numeric id with no registration step, so the voices component must
        /// already be able to resolve the id. The pitch multiplier is fixed at 1, the distances at
        /// 3 and 22, and the final flag at true. Position is optional.
        /// </summary>
        public static void Play(int id, Vector3? position = null, float gain = 1f)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            // Gets the voices component from the manager's GameObject, adding it on first use. The
            // same lookup appears in every id-based method and in PlayGroup, so all of them share
            // one component.
            var voices = manager.GetComponent<CardenSfxVoices>(); if (voices == null) voices = manager.gameObject.AddComponent<CardenSfxVoices>();
            voices.Play(id, position, gain, 1f, 3f, 22f, true);
        }

        /// <summary>
        /// Like Play, but the position is required, the distances come from the caller (1.5 and 14
        /// by default), and the final flag is false.
        /// </summary>
        public static void PlaySpatial(int id, Vector3 position, float gain = 1f, float minDistance = 1.5f, float maxDistance = 14f)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            var voices = manager.GetComponent<CardenSfxVoices>(); if (voices == null) voices = manager.gameObject.AddComponent<CardenSfxVoices>();
            voices.Play(id, position, gain, 1f, minDistance, maxDistance, false);
        }

        /// <summary>
        /// Plays a cue by id with no position and a caller-chosen pitch multiplier. Gain, distances
        /// and the final flag match Play's defaults.
        /// </summary>
        public static void PlayPitched(int id, float pitchMultiplier)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            var voices = manager.GetComponent<CardenSfxVoices>(); if (voices == null) voices = manager.gameObject.AddComponent<CardenSfxVoices>();
            voices.Play(id, null, 1f, pitchMultiplier, 3f, 22f, true);
        }
        /// <summary>
        /// Shared end point of every named Play method. It can also be called directly for any
        /// group already in the manager's sound list.
        /// </summary>
        public static void PlayGroup(string groupId, Vector3? position = null, float gain = 1f, float pitchMultiplier = 1f, bool debounce = true)
        {
            // Repeats the play-mode, time-scale and manager guard, and also rejects a null or
            // empty group name, so direct callers get the same protection.
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null || string.IsNullOrEmpty(groupId)) return;
            var voices = manager.GetComponent<CardenSfxVoices>(); if (voices == null) voices = manager.gameObject.AddComponent<CardenSfxVoices>();
            voices.PlayGroup(groupId, position, gain, pitchMultiplier, debounce);
        }

        /// <summary>
        /// Maps a position in a list of cards to a tier from 0 to 3. The first card gets 0, the
        /// last gets 3, and the ones between are spread evenly and rounded.
        /// </summary>
        public static int CardNavigationTier(int activeIndex, int activeCount)
        {
            // With zero or one card there is nothing to spread across. Returning 0 here also
            // avoids dividing by activeCount - 1, which would be zero.
            if (activeCount <= 1) return 0;
            // The index is clamped into range first, then scaled by 3/(count-1) and rounded. With
            // 10 cards: index 4 gives 12/9 ≈ 1.33, so tier 1, and index 9 gives 3. An index of 20
            // is clamped to 9 and still gives 3. The outer clamp keeps the result within 0 to 3.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(activeIndex, 0, activeCount - 1) * 3f / (activeCount - 1)), 0, 3);
        }
        /// <summary>
        /// Picks one of eight navigation groups from the card's tier and the direction of movement.
        /// </summary>
        public static void PlayCardNavigation(int activeIndex, int activeCount, int direction)
        {
            var manager = soundManager.Instance; if (!Application.isPlaying || Time.timeScale <= 0f || manager == null) return;
            int tier = CardNavigationTier(activeIndex, activeCount);
            // Back groups run in reverse: tier 0 gives CardNavBack4 and tier 3 gives CardNavBack1.
            // Forward groups run 1 to 4 with the tier. Any direction of zero or above takes the
            // forward branch.
            string groupId = direction < 0 ? "CardNavBack" + (4 - tier) : "CardNavForward" + (tier + 1);
            var voices = manager.GetComponent<CardenSfxVoices>(); if (voices == null) voices = manager.gameObject.AddComponent<CardenSfxVoices>();
            // These groups are not registered here the way the named Play methods register theirs.
            // They go to PlayNavigation rather than PlayGroup.
            voices.PlayNavigation(groupId);
        }

        /// <summary>
        /// Returns the first sound in the manager's list whose group matches the id's SFX name. It
        /// returns null when there is no manager, no list or no match. Unlike the play methods, it
        /// does not check play mode or time scale.
        /// </summary>
        public static Sound Find(int id)
        {
            var sounds = soundManager.Instance != null ? soundManager.Instance.sounds : null;
            if (sounds == null) return null;
            // The first lookup of an id formats and stores its name, and later lookups reuse it.
            if (!cueGroupIds.TryGetValue(id, out string groupId))
            {
                // The id is zero-padded to at least three digits using invariant-culture
                // formatting: 7 becomes SFX007, 42 becomes SFX042, and 1234 becomes SFX1234.
                groupId = "SFX" + id.ToString("000", CultureInfo.InvariantCulture);
                cueGroupIds.Add(id, groupId);
            }
            // A linear scan in list order, so when several entries share the group, the earliest
            // one is returned. Its clip is not checked, so the result can be a sound with a null
            // clip.
            for (int i = 0; i < sounds.Count; i++)
            {
                var sound = sounds[i];
                if (sound != null && sound.groupId == groupId) return sound;
            }
            return null;
        }
    }
