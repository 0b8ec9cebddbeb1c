/*
 * Runs a timed ransom event on the local player's HUD canvas while that player is inside the
 * factory. Update waits a random delay taken from the current moon's cooldown range, then plays a
 * jumpscare and starts the handleJumpscare coroutine. If the player then moved the mouse or was
 * holding a key, the coroutine hacks the HUD, recolors lights, spawns gold and runs a countdown in
 * three sections; otherwise it frees the player and lets Update schedule a new delay. DepositGold
 * ends the event once 500 is deposited; on timeout the player loses items and is killed or
 * damaged. ResetRansom restores the saved visuals and is shared by payment, timeout, death and the
 * ship phase.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RansomLC
{
    public class RansomHandler : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it points at the most recently awakened
        /// handler and is null after that one is destroyed.
        /// </summary>
        public static RansomHandler Instance;

        public Animator ransomAnim;
        public AudioSource audioSource;
        public Sprite hackedSprintmeter;
        /// <summary>
        /// True from the moment the jumpscare coroutine starts until it decides whether the hack
        /// begins, and false again once it does.
        /// </summary>
        public bool isDuringAttack = false;
        public bool isDuringGame = false;
        /// <summary>
        /// Records the hotbar slot held when the hack began; at timeout, items in every other slot
        /// are despawned.
        /// </summary>
        public int slotOnStart = -1;

        public List<AudioClip> audioClips;
        public List<GoldCollectable> goldCollectables;
        public List<WindowType> windowTypes;

        public TMP_Text collectedText;
        public TMP_Text timeLeft;

        public GameObject inventoryObject;
        /// <summary>
        /// This object's own RectTransform, whose rect bounds the random positions chosen by
        /// MoveToRandomPosition.
        /// </summary>
        private RectTransform canvasArea;
        /// <summary>
        /// Only ResetRansom sets this back to null, so Update treats a finished coroutine as still
        /// running until the next reset.
        /// </summary>
        private Coroutine ransomGame;
        /// <summary>
        /// Cached the first time the sprint meter is replaced, so ResetRansom can put back the
        /// original sprite.
        /// </summary>
        private Sprite defaultSprint;
        /// <summary>
        /// States of the HUD borders recolored during the hack, restored in ResetRansom.
        /// </summary>
        private List<BorderState> defaultSlots = new List<BorderState>();
        private List<LightState> defaultLights = new List<LightState>();
        /// <summary>
        /// Shuffled in place and shown as control tips during the last countdown section, so its
        /// order changes between runs.
        /// </summary>
        private string[] randomTips = new string[]
        {
            "<color=#DE3163>HACKED BY RANSOM</color>",
            "<color=#811331>THERE IS NO TIME</color>",
            "<color=#DE3163>ITS OVER</color>",
            "<color=#811331>&*^$%(&%^</color>"
        };
        private List<GameObject> hackedSlots = new List<GameObject>();
        private List<GameObject> spawnedGolds = new List<GameObject>();

        private int deposited = 0;
        /// <summary>
        /// Seconds shown on the countdown. The three sections subtract 26, 26 and 25, so starting
        /// at 78 the display ends at 1.
        /// </summary>
        private int time = 78;
        public bool isEnabled = false;
        /// <summary>
        /// Holds the attack schedule: -1 means no time is chosen yet, 0 means the jumpscare already
        /// fired for this schedule, and any other value is the realtimeSinceStartup at which it
        /// fires.
        /// </summary>
        private float timeJumpscare = -1f;

        /// <summary>
        /// Resets all state of RansomHandler, restoring visuals and disable the attack
        /// </summary>
        public void ResetRansom()
        {
            // Releases the movement and sprint lock that handleJumpscare set through the same RPC.
            if (RansomNetworkManager.Instance != null)
                RansomNetworkManager.Instance?.SetPlayerRansomRpc(GameNetworkManager.Instance.localPlayerController.playerClientId, false);

            // Enable switching of items
            InputSystem.actions.FindAction("SwitchItem", throwIfNotFound: false)?.Enable();

            // Stop anim
            ransomAnim?.SetBool("Attacking", false);

            // Reset deposit, time, etc
            time = 78;
            deposited = 0;
            isDuringAttack = false;
            isDuringGame = false;

            // Restore sprintmeter
            if (defaultSprint != null && HUDManager.Instance != null)
            {
                HUDManager.Instance.HUDContainer.transform.Find("TopLeftCorner/SprintMeter").GetComponent<Image>().sprite = defaultSprint;
            }
            // Hides all child UI, such as the windows, the main window, the download view and the
            // vignette.
            foreach (Transform child in this.transform)
            {
                child.gameObject.SetActive(false);
            }

            // Stop all audio
            audioSource.Stop();

            // Stop the game from handling itself
            this.StopCoroutine(ransomGame);
            // Clearing the handle lets Update stop refreshing the timer and stop treating the
            // event as active.
            ransomGame = null;

            // Restore states
            foreach (var state in defaultLights) state?.Restore();
            foreach (var gold in spawnedGolds) if (gold != null) Destroy(gold);
            foreach (var slot in hackedSlots) if (slot != null) Destroy(slot);
            foreach (var state in defaultSlots) state?.Restore();

            // Stop RED ICA and any tips left
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
            HUDManager.Instance?.ClearControlTips();

            // Clear lists
            defaultLights?.Clear();

            // Back to -1 so Update chooses a fresh delay on the next factory visit.
            timeJumpscare = -1f;
        }

        /// <summary>
        /// Deposits gold to prevent jumpscare
        /// </summary>
        /// <param name="value"></param>
        public void DepositGold(int value)
        {
            // Adds the coin value; the text shows what is still owed, so depositing 120 after 400
            // shows -20 just before the reset hides the UI.
            deposited += value;
            audioSource.PlayOneShot(audioClips[6]);
            collectedText.text = (500 - deposited).ToString();

            // If the player collects 500 gold in time
            if (deposited >= 500)
            {
                // Reset runs first, which also clears the Attacking flag; the thank-you sound and
                // trigger are then played on the restored animator.
                ResetRansom();

                // Fire paid event
                API.OnRansomPaid?.Invoke();

                audioSource.PlayOneShot(audioClips[7]);
                ransomAnim.SetTrigger("ThankYou");
            }
        }

        /// <summary>
        /// Initializes this instance of ransomHandler
        /// </summary>
        private void Awake()
        {
            Instance = this;
            canvasArea = GetComponent<RectTransform>();
            Plugin.logger.LogInfo($"ransomHandler Initialized!");
        }

        /// <summary>
        /// Resets the instance of ransomHandler
        /// </summary>
        private void OnDestroy()
        {
            Instance = null;
        }

        /// <summary>
        /// Returns converted string of minutes and seconds
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public string ReturnTime(int time)
        {
            // Integer division and remainder split the seconds, so 78 becomes 1 minute and 18
            // seconds, shown as 01:18.
            int minutes = time / 60;
            int seconds = time % 60;
            return $"{minutes:00}:{seconds:00}";
        }

        /// <summary>
        /// Updates the timer and schedules or starts the attack
        /// </summary>
        private void Update()
        {
            // Nothing runs until both the round and the local player exist.
            if (StartOfRound.Instance == null || GameNetworkManager.Instance.localPlayerController == null) return;
            // Dying or returning to the ship ends a running event through the same reset path used
            // on payment.
            if ((GameNetworkManager.Instance.localPlayerController.isPlayerDead || StartOfRound.Instance.inShipPhase) && ransomGame != null)
            {
                ResetRansom();
            }
            else if (ransomGame != null)
            {
                timeLeft.text = ReturnTime(time);
            }

            // If in facory, ransomware attacks are enabled AND next to be jumpscare exists.
            if (GameNetworkManager.Instance.localPlayerController.isInsideFactory && isEnabled && timeJumpscare != 0f && !GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            {
                // If no time set, create time based on event setting
                if (timeJumpscare == -1f)
                {
                    // Moons without an entry in moonUsables fall back to the default cooldown
                    // range.
                    MoonInstance cfg = RansomNetworkManager.Instance.moonUsables.GetValueOrDefault(StartOfRound.Instance.currentLevel.PlanetName);
                    int min = cfg == null ? RansomNetworkManager.Instance.defaultCooldownMin : cfg.cooldownMin;
                    int max = cfg == null ? RansomNetworkManager.Instance.defaultCooldownMax : cfg.cooldownMax;
                    // Guards a reversed range by collapsing it, so min 90 and max 30 always waits
                    // exactly 90 seconds.
                    if (min > max) max = min;
                    // The integer Random.Range excludes its upper bound, so adding 1 makes max
                    // reachable: min 60 and max 120 gives a whole number of seconds from 60 to
                    // 120.
                    timeJumpscare = Time.realtimeSinceStartup + UnityEngine.Random.Range(min, max + 1);
                }

                // If time has passed, do jumpscare
                if (timeJumpscare <= Time.realtimeSinceStartup)
                {
                    // The ransom figure appears at a random spot on the canvas for each jumpscare.
                    MoveToRandomPosition(transform.Find("Ransom").GetComponent<RectTransform>());

                    ransomAnim.SetTrigger("IdleJumpscare");
                    audioSource.PlayOneShot(audioClips[0]);
                    // Stops a previous coroutine so two event runs never drive the same UI at
                    // once.
                    if (ransomGame != null) this.StopCoroutine(ransomGame);
                    ransomGame = StartCoroutine(handleJumpscare());

                    // Zero fails the timeJumpscare != 0f check above, so no second jumpscare fires
                    // until ResetRansom or a dropped key sets -1 again.
                    timeJumpscare = 0f; // This is to make sure to not run this again.
                }
            }
        }

        /// <summary>
        /// Moves the supplied popup to a random position on the canvas
        /// </summary>
        /// <param name="popup"></param>
        public void MoveToRandomPosition(RectTransform popup)
        {
            // The range is narrowed by half the popup's size on each side. For a canvas 800 wide
            // and a popup 200 wide, x falls between -300 and 300.
            float randomX = UnityEngine.Random.Range(-canvasArea.rect.width / 2 + popup.rect.width / 2, canvasArea.rect.width / 2 - popup.rect.width / 2);
            float randomY = UnityEngine.Random.Range(-canvasArea.rect.height / 2 + popup.rect.height / 2, canvasArea.rect.height / 2 - popup.rect.height / 2);

            // Set the anchored position
            popup.anchoredPosition = new Vector2(randomX, randomY);
        }

        /// <summary>
        /// Spawns gold coins near AI nodes until their summed coin values reach targetAmount. Nodes
        /// are visited round-robin, each with a random search radius of 5 to 35, and a coin type is
        /// picked by weight. The last coin can push the total past the target. Nothing spawns on a
        /// map with no AI nodes.
        /// </summary>
        public void HandleSpawningGold(int targetAmount)
        {
            int currentAmount = 0;
            GameObject[] aiNodes = GameObject.FindGameObjectsWithTag("AINode");
            if (aiNodes.Length == 0) return;
            int sumWeights = 0;
            foreach (GoldCollectable golds in goldCollectables)
            {
                // Only entries with a prefab and positive rarity count toward the weight total.
                if (golds.prefab != null && golds.rarity > 0) sumWeights += golds.rarity;
            }
            while (currentAmount < targetAmount)
            {
                for (int i = 0; i < aiNodes.Length; i++)
                {
                    if (currentAmount >= targetAmount) break;
                    Vector3 position = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(aiNodes[i].transform.position, UnityEngine.Random.Range(5, 36), default, RoundManager.Instance.AnomalyRandom);
                    // Weighted pick: with rarities 3 and 1 the total is 4, so rolls 1 to 3 pick
                    // the first entry and a roll of 4 picks the second.
                    int num = UnityEngine.Random.Range(1, sumWeights + 1);
                    GoldCollectable gold = null;
                    foreach (GoldCollectable golds in goldCollectables)
                    {
                        num -= golds.rarity;
                        if (num <= 0)
                        {
                            gold = golds;
                            break;
                        }
                    }
                    // If no entry is picked, spawning stops early and leaves fewer coins than
                    // targetAmount.
                    if (gold == null) return;
                    // Coins are parented under the map props container and kept in spawnedGolds so
                    // ResetRansom can destroy them.
                    GameObject newGO = Instantiate(gold.prefab, position, Quaternion.Euler(-90, 0, 0), RoundManager.Instance.mapPropsContainer.transform);
                    currentAmount += newGO.GetComponent<CoinController>().value;
                    spawnedGolds.Add(newGO);
                }
            }
        }

        /// <summary>
        /// Disables and enables random amount of fake windows
        /// </summary>
        public void RandomizeWindows()
        {
            foreach (var window in windowTypes)
            {
                // Range(1, 3) returns 1 or 2, so each window is shown at a random spot with a
                // random sprite half the time and hidden otherwise.
                if (UnityEngine.Random.Range(1, 3) == 1)
                {
                    window.mainRect.gameObject.SetActive(true);
                    window.image.sprite = window.spriteTypes[UnityEngine.Random.Range(0, window.spriteTypes.Count)];
                    MoveToRandomPosition(window.mainRect);
                }
                else
                {
                    window.mainRect.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The Ransomware Game
        /// </summary>
        /// <returns></returns>
        public IEnumerator handleJumpscare()
        {
            // Starts with a lock on the player and waits briefly, then makes one decision. If the
            // mouse delta has changed or a key was already held, the full hack runs to its end;
            // otherwise the lock is released and a new jumpscare is scheduled.
            isDuringAttack = true;
            API.OnRansomAttack?.Invoke();

            // Disable movement and sprint
            RansomNetworkManager.Instance.SetPlayerRansomRpc(GameNetworkManager.Instance.localPlayerController.playerClientId, true);

            // Wait for some seconds, then start the game
            yield return new WaitForSeconds(0.95f);

            // Track the starting position and dropped key
            Vector2 previousMousePosition = Mouse.current.delta.ReadValue();
            // Sampled once after the wait; the check below reads this sample rather than the live
            // key state.
            bool previousKeyPress = Keyboard.current.anyKey.isPressed;

            // While waiting for the player to play
            while (true)
            {
                // Wait some seconds
                yield return new WaitForSeconds(0.05f);
                // If the player moved the mouse
                if (previousMousePosition != Mouse.current.delta.ReadValue() | previousKeyPress)
                {
                    // Both branches end with break, so the input check happens once, 0.05 seconds
                    // after sampling.
                    API.OnRansomHack?.Invoke();

                    // Start attack no questions asked
                    isDuringAttack = false;

                    // Set gold text to not paid
                    collectedText.text = "500";

                    // Start the ransom
                    ransomAnim.SetBool("Attacking", true);

                    // Change sprint meter
                    if (defaultSprint == null)
                    {
                        // Caches the original sprite only once, so repeated hacks never cache the
                        // hacked sprite as the default.
                        defaultSprint = HUDManager.Instance.HUDContainer.transform.Find("TopLeftCorner/SprintMeter").GetComponent<Image>().sprite;
                    }
                    HUDManager.Instance.HUDContainer.transform.Find("TopLeftCorner/SprintMeter").GetComponent<Image>().sprite = hackedSprintmeter;

                    // Disable switching of items
                    InputSystem.actions.FindAction("SwitchItem", throwIfNotFound: false).Disable();

                    // Set inventory borders
                    foreach (Transform inventory in HUDManager.Instance.HUDContainer.transform.Find("Inventory"))
                    {
                        // Skips the held slot and the slot named Slot4Items (1), so they keep
                        // their normal look.
                        if (inventory == null || inventory.name == "Slot4Items (1)" || inventory.name == $"Slot{GameNetworkManager.Instance.localPlayerController.currentItemSlot}")
                        {
                            continue;
                        }

                        slotOnStart = GameNetworkManager.Instance.localPlayerController.currentItemSlot;

                        var inventoryImage = inventory.GetComponent<Image>();
                        // The border state is saved before its animator is turned off and it is
                        // turned red, so ResetRansom can put it back.
                        defaultSlots.Add(new BorderState(inventoryImage));
                        inventory.GetComponent<Animator>().enabled = false;
                        inventoryImage.color = Color.red;
                        // Overlays are parented to the slot and tracked in hackedSlots for removal
                        // on reset.
                        hackedSlots.Add(Instantiate(inventoryObject, inventory.transform.position, Quaternion.identity, inventory.transform));
                    }

                    // Flash currently equipped item
                    var borderImage = HUDManager.Instance.HUDContainer.transform.Find("BottomLeftCorner/Image").GetComponent<Image>();
                    // The equipped-item border is saved to the same list, so one restore loop
                    // covers both.
                    defaultSlots.Add(new BorderState(borderImage));
                    borderImage.GetComponent<Animator>().enabled = false;
                    borderImage.color = Color.red;

                    // Set game as running
                    isDuringGame = true;

                    // Get windows
                    Transform windowsObject = this.transform.Find("Windows");
                    windowsObject.gameObject.SetActive(true);
                    RectTransform mainWindow = this.transform.Find("MainWindow").GetComponent<RectTransform>();
                    mainWindow.gameObject.SetActive(true);

                    // Setting deposit count
                    deposited = 0;

                    int initialAmount = 750;
                    // Only 65% of the moon's gold multiplier (or the default one, for a moon with no
                    // entry) is applied. For example, a multiplier of 2 gives 1.65, and
                    // 750 × 1.65 = 1237.5, which rounds to 1238 gold.
                    float scrapMultiplier = 1f + ((RansomNetworkManager.Instance.moonUsables.GetValueOrDefault(StartOfRound.Instance.currentLevel.PlanetName)?.goldMultiplier ?? RansomNetworkManager.Instance.defaultGoldMultiplier) - 1f) * 0.65f;
                    int targetAmount = Mathf.RoundToInt(initialAmount * scrapMultiplier);

                    HandleSpawningGold(targetAmount);

                    // Setting fake lights
                    if (RoundManager.Instance.allPoweredLights.Count > 0)
                    {
                        // Clears old saved states before recording new ones, so a restore applies
                        // only this run's original light settings.
                        defaultLights.Clear();

                        foreach (var light in RoundManager.Instance.allPoweredLights)
                        {
                            // Each light's state is stored before it is recolored, which is what
                            // lets ResetRansom undo the red tint.
                            defaultLights.Add(new LightState(light));
                            light.color = Color.red;
                            light.colorTemperature = 1500;
                        }
                    }

                    // Play start sound and attack anim
                    audioSource.PlayOneShot(audioClips[5]);
                    ransomAnim.SetTrigger("StartAttack");

                    // Wait some number of seconds
                    yield return new WaitForSeconds(0.95f);

                    // Start first audio
                    audioSource.PlayOneShot(audioClips[1]);
                    // Enable downloading thing
                    GameObject downloadViewUI = transform.Find("Downloading").gameObject;
                    downloadViewUI.SetActive(true);
                    // Enable red vignette
                    GameObject redVignette = transform.Find("RedVignette").gameObject;

                    // Wait 1 second
                    yield return new WaitForSeconds(1.0f);

                    HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
                    redVignette.SetActive(true);

                    // Handle during-download section
                    audioSource.clip = audioClips[2];
                    audioSource.Play();
                    // Download section: each second rolls 1 to 14; 1 moves the main window and
                    // flickers lights, 9 to 14 reshuffle the popups, and the other rolls change
                    // nothing.
                    for (int i = 0; i < 26; i++)
                    {
                        int random = UnityEngine.Random.Range(1, 15);
                        if (random == 1) // Move main window and flicker lights
                        {
                            MoveToRandomPosition(mainWindow);
                            RoundManager.Instance.FlickerLights(false, false);
                        }
                        else if (random > 8) // Move popups
                        {
                            RandomizeWindows();
                        }
                        time -= 1;
                        yield return new WaitForSeconds(1f);
                    }

                    // Handle steal section
                    audioSource.clip = audioClips[3];
                    audioSource.Play();
                    // Steal section: the roll is 1 to 7, so window moves and popup reshuffles
                    // happen more often than in the download section.
                    for (int i = 0; i < 26; i++)
                    {
                        int random = UnityEngine.Random.Range(1, 8);
                        if (random == 1) // Move main window and flicker lights
                        {
                            MoveToRandomPosition(mainWindow);
                            RoundManager.Instance.FlickerLights(false, false);
                        }
                        else if (random > 4) // Move popups
                        {
                            RandomizeWindows();
                        }
                        time -= 1;
                        yield return new WaitForSeconds(1f);
                    }

                    // Handle tips section
                    audioSource.clip = audioClips[4];
                    audioSource.Play();
                    for (int i = 0; i < 25; i++)
                    {
                        MoveToRandomPosition(mainWindow);
                        RandomizeWindows();

                        // Randomize order of tips
                        for (int swp = randomTips.Length - 1; swp > 0; swp--)
                        {
                            int swpi = UnityEngine.Random.Range(0, swp + 1);
                            var temp = randomTips[swp];
                            randomTips[swp] = randomTips[swpi];
                            randomTips[swpi] = temp;
                        }
                        HUDManager.Instance.ChangeControlTipMultiple(randomTips);

                        HUDManager.Instance.ShakeCamera(ScreenShakeType.Strong);
                        RoundManager.Instance.FlickerLights(false, false);
                        time -= 1;
                        yield return new WaitForSeconds(1f);
                    }

                    // Wait for some seconds
                    yield return new WaitForSeconds(0.5f);

                    // Play jumpscare and start final positioning
                    audioSource.PlayOneShot(audioClips[5]);
                    redVignette.SetActive(false);
                    downloadViewUI.SetActive(false);
                    ransomAnim.SetTrigger("Jumpscare");

                    // Wait for some seconds
                    yield return new WaitForSeconds(1.2f);

                    // Fire timed-out event
                    API.OnRansomNotPaid?.Invoke();

                    // Handle items
                    GrabbableObject[] itemSlots = GameNetworkManager.Instance.localPlayerController.ItemSlots;
                    GrabbableObject itemOnlySlot = GameNetworkManager.Instance.localPlayerController.ItemOnlySlot;

                    // Delete, unequip and disable every item except on main slot
                    for (int i = 0; i < itemSlots.Length; i++)
                    {
                        // Every slot except the one held at the start loses its icon and has its
                        // item despawned over the network.
                        if (i != slotOnStart && itemSlots[i] != null)
                        {
                            HUDManager.Instance.itemSlotIcons[i].sprite = null;
                            HUDManager.Instance.itemSlotIcons[i].enabled = false;
                            RansomNetworkManager.Instance.DespawnItemRpc(itemSlots[i].GetComponent<NetworkObject>());
                        }
                    }

                    // Handle disable and remove gameobject on the only-item slot, unless it was held
                    if (slotOnStart != 50 && itemOnlySlot != null)
                    {
                        HUDManager.Instance.itemOnlySlotIcon.sprite = null;
                        HUDManager.Instance.itemOnlySlotIcon.enabled = false;
                        RansomNetworkManager.Instance.DespawnItemRpc(itemOnlySlot.GetComponent<NetworkObject>());
                    }

                    // Handle death
                    if (RansomNetworkManager.Instance.killsPlayer)
                    {
                        // The config decides between a kill and a fixed amount of damage, both
                        // pushing the player upward.
                        GameNetworkManager.Instance.localPlayerController.KillPlayer(Vector3.up * 25f, spawnBody: true, CauseOfDeath.Unknown, 8);
                    }
                    else
                    {
                        GameNetworkManager.Instance.localPlayerController.DamagePlayer(RansomNetworkManager.Instance.damageAmount, hasDamageSFX: true, callRpc: true, CauseOfDeath.Unknown, 8, fallDamage: false, Vector3.up * 25f);
                    }

                    // Finish
                    ResetRansom();

                    break;
                }
                else // When player dropped key
                {
                    // With no qualifying input, the lock is released and timeJumpscare goes back
                    // to -1, so Update picks a new delay and can attack again.
                    RansomNetworkManager.Instance.SetPlayerRansomRpc(GameNetworkManager.Instance.localPlayerController.playerClientId, false);
                    isDuringAttack = false;
                    timeJumpscare = -1f;
                    break;
                }
            }
        }
    }
}
