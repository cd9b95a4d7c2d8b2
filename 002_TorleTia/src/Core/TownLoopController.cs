/*
 * Runs a town visit as a state machine that advances one step per Tick call: it returns by scroll,
 * walks to each merchant NPC, opens the dialog, sends buy, sell, repair and storage packets, and
 * then leaves by teleport gate, reverse-return scroll or a walked route to the configured area.
 * The On... handlers run on the packet side and only set flags, error codes and pending-operation
 * markers, which the next Tick reads before it sends anything else. EnterPhase clears all
 * per-phase state, so every shop routine starts again at sub-step 0 when it is entered. Storage
 * contents arrive in three calls (open start, data chunks, completion) under _bot.StateLock, and
 * the deposit loop reads them to pick free slots and stack merges. Each shop buy records its
 * expected item id in a queue, and ResolveBoughtRefObjId matches later purchase replies against it
 * by tab and slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace TorleTia.Core
{
    /// <summary>
    /// Both Tick and the packet handlers write these fields. The volatile flags, the sequence
    /// counter and the locked collections are the state shared with the thread-pool work items
    /// queued by SendDesignateRecallPoint and SendWithdrawFromStorage.
    /// </summary>
    public sealed class TownLoopController
    {
        /// <summary>
        /// Indexed by a tier byte and clamped to the last index. A tier above 4 therefore buys the
        /// last entry instead of throwing.
        /// </summary>
        private static readonly uint[] HpPotRefIds = { 4u, 5u, 6u, 7u, 8u };
        /// <summary>
        /// Indexed by tier the same way as HpPotRefIds. The Hotan slot mapping in
        /// FallbackShopRefObjId also reads entries 2 to 4 directly.
        /// </summary>
        private static readonly uint[] MpPotRefIds = { 11u, 12u, 13u, 14u, 15u };
        /// <summary>
        /// Pill ids by tier. Donwhang raises the tier to at least 1 before indexing, so entry 0 is
        /// never picked there.
        /// </summary>
        private static readonly uint[] PillRefIds = { 55u, 56u, 57u, 58u, 59u };
        /// <summary>
        /// Item reference ids used in two places: as the expected ref id queued with each buy
        /// packet, and as the lookup key when counting stock by ref id.
        /// </summary>
        private const uint ArrowRefId = 62u;
        private const uint ReturnScrollRefId = 61u;
        private const uint ReturnSpecialRefId = 2198u;
        private const uint SpeedDrugRefId = 7098u;
        private const uint SpeedDrugMaxRefId = 7100u;
        private const uint VoidRondoRefId = 7465u;
        /// <summary>
        /// Rondo and void rondo also get a larger stack cap (500 instead of 250) in
        /// TryRunCustomBuyStep.
        /// </summary>
        private const uint RondoRefId = 7492u;

        // Horse Scrolls
        private static readonly uint[] HorseRefIds = { 2137u, 2138u, 2139u, 3909u };

        // Pets
        private const uint PetHpRefId = 9237u;
        /// <summary>
        /// Pet supply ids. They are passed to SendShopBuy from the stable routine and returned by
        /// the fallback mapping for the pet supply tab.
        /// </summary>
        private const uint PetHgpRefId = 7553u;
        private const uint PetReviveRefId = 7552u;
        private const uint PetCureRefId = 9226u;

        /// <summary>
        /// The engine supplies state, config, the proxy used to send packets, the item database,
        /// logging and helpers such as AntiStuck, Horse and PickPet.
        /// </summary>
        private readonly BotEngine _bot;
        /// <summary>
        /// Set by BeginTownRoutine or by StartWalkToSpotOnly before a gate crossing. The walk and
        /// shop phases read its NPC specs directly, so those phases are entered only after it has
        /// been assigned.
        /// </summary>
        private TownCatalog? _town;

        /// <summary>
        /// Set by NotifyReturnInterrupted(true). The ReturningToTown branch of Tick consumes it
        /// once the phase is at least 1.4 s old and casts the scroll again.
        /// </summary>
        private bool _returnImmediateRetry;

        /// <summary>
        /// Reset on every phase entry. Walking code also resets it whenever a waypoint is reached,
        /// so the 20, 55 and 75 s walking timeouts measure time since the last progress rather than
        /// since the phase began.
        /// </summary>
        private DateTime _phaseStarted = DateTime.MinValue;
        /// <summary>
        /// Time of the first reported interruption of the return cast. MinValue means none has been
        /// reported during this phase.
        /// </summary>
        private DateTime _returnInterruptedAt = DateTime.MinValue;
        /// <summary>
        /// Tick throttle: no step runs until 650 ms (or 180 ms in fast phases) have passed since
        /// this time. Walk and close helpers also update it.
        /// </summary>
        private DateTime _lastStepSent = DateTime.MinValue;
        /// <summary>
        /// Position inside the current phase. In shop routines 0 to 2 open the dialog and 3 onward
        /// are the purchase, sell and close steps.
        /// </summary>
        private int _subStep;
        /// <summary>
        /// Number of packets sent in the current sub-step. Each buy loop stops at its own cap, so a
        /// stock count that never updates still cannot loop forever.
        /// </summary>
        private int _subStepRetries;
        /// <summary>
        /// _repairSlotCursor is the next equipment slot to scan, so each damaged slot is repaired
        /// once per phase. _lastShopOpSent holds the time of the last shop or storage packet; acks
        /// clear it, and TryCloseNpcAndWait holds the close for 850 ms after it.
        /// </summary>
        private int _repairSlotCursor; private DateTime _lastShopOpSent = DateTime.MinValue;

        /// <summary>
        /// Uid of the NPC whose dialog the bot opened. Any nonzero value counts as an ongoing NPC
        /// interaction.
        /// </summary>
        private uint _activeNpcUid;
        /// <summary>
        /// Volatile because the dialog-open and close-ack handlers write it from the packet side
        /// while Tick reads it.
        /// </summary>
        private volatile bool _npcDialogOpen;
        /// <summary>
        /// Close packets sent in TryCloseNpcAndWait. After the sixth send the dialog state is
        /// cleared even without an ack.
        /// </summary>
        private int _closeRetries;
        /// <summary>
        /// Index into _walkPath of the waypoint currently being walked to. When it reaches Count,
        /// the character has arrived at the spot.
        /// </summary>
        private int _walkIdx;
        /// <summary>
        /// Route to the hunting spot as built by PrepareSpotRoute or a NavMesh reroute.
        /// GetActiveWalkPathSnapshot hands out copies of it.
        /// </summary>
        private List<Waypoint> _walkPath = new List<Waypoint>();
        /// <summary>
        /// Reroutes done in the current walk. The stuck path allows up to 6 and the 55 s timeout
        /// path up to 8, and both count on this one field.
        /// </summary>
        private int _navReroutes;
        /// <summary>
        /// Stuck recoveries since the last waypoint or reroute. Two in a row trigger a NavMesh
        /// reroute.
        /// </summary>
        private int _walkStuckCount;
        /// <summary>
        /// Time of the last stuck-triggered reroute. Another one is held back until 8 s have
        /// passed.
        /// </summary>
        private DateTime _lastNavReroute = DateTime.MinValue;

        // NPC'ye NavMesh ile yürüme durumu
        private List<float[]>? _npcPath;
        /// <summary>
        /// Index of the next waypoint in _npcPath.
        /// </summary>
        private int _npcPathIdx;
        /// <summary>
        /// Stuck recoveries counted on the current NPC waypoint. Two of them trigger a rebuild of
        /// the path.
        /// </summary>
        private int _npcStuckCount;
        /// <summary>
        /// NPC path rebuilds in this phase, capped at 4. After that the character walks straight at
        /// the NPC.
        /// </summary>
        private int _npcReroutes;

        // Smart shopping tracking
        private bool _townServiceCompletedInTown;
        /// <summary>
        /// Limits the return to the potion NPC after selling trash to once per visit, so the potion
        /// and blacksmith phases cannot alternate forever.
        /// </summary>
        private bool _revisitedPotionAfterSell;
        /// <summary>
        /// Set when a potion purchase failed with the bag-full code. It is one of the conditions
        /// for going back to the potion NPC after trash was sold.
        /// </summary>
        private bool _townHitBagFullAtPotion;
        /// <summary>
        /// Sell packets sent at the blacksmith in this visit, counting both bag and pet trash. It
        /// must be nonzero before the potion revisit is allowed.
        /// </summary>
        private int _soldTrashCount = 0;

        /// <summary>
        /// Destination id written into the teleport gate request. It is cleared once the character
        /// arrives after the teleport.
        /// </summary>
        private uint _pendingTeleportTargetId;
        /// <summary>
        /// Tells OnEnteredTownAfterTeleport to continue toward the hunting spot (or run the town
        /// services first) instead of ending the loop.
        /// </summary>
        private bool _resumeSpotWalkAfterTeleport;

        /// <summary>
        /// Gold held in storage as reported when storage opened. It is only displayed in the sync
        /// log.
        /// </summary>
        public ulong StorageGold;
        /// <summary>
        /// Collects storage data chunks in arrival order until OnStorageOpenCompleted parses them.
        /// It is read and written under _bot.StateLock.
        /// </summary>
        private MemoryStream? _storageStream;
        /// <summary>
        /// True once the storage list has been synced (or its error accepted) for the current
        /// dialog. The warehouse routine clears it at sub-step 0.
        /// </summary>
        private bool _storageLoaded;

        /// <summary>
        /// FIFO of (tab, slot, expected ref id) for every buy sent. SendShopBuy keeps it at 25
        /// entries or fewer.
        /// </summary>
        private readonly Queue<Tuple<byte, byte, uint>> _pendingBuyQueue = new Queue<Tuple<byte, byte, uint>>();

        /// <summary>
        /// Time of the last speed buff cast in town. Tick allows another attempt after 8 s.
        /// </summary>
        private DateTime _lastTownSpeedBuff = DateTime.MinValue;
        // ── Storage (depo) client state ──
        public byte StorageCapacity = 150;
        /// <summary>
        /// Storage slots known to be occupied, rebuilt from each parsed storage list.
        /// FindFreeStorageSlot checks it together with StorageItems.
        /// </summary>
        public readonly HashSet<byte> StorageUsedSlots = new HashSet<byte>();
        /// <summary>
        /// Storage items keyed by storage slot. They are read and replaced under _bot.StateLock.
        /// </summary>
        public readonly Dictionary<byte, InventoryItem> StorageItems = new Dictionary<byte, InventoryItem>();

        // Shop / NPC tracking
        private DateTime _botNpcSessionUntil = DateTime.MinValue;
        /// <summary>
        /// Set when the player interacts with an NPC by hand. While set, ShouldSuppressClientNpcAck
        /// gives false and an open dialog does not extend the window.
        /// </summary>
        private volatile bool _manualNpcOverride;

        // Depo eşya taşıma durumu: aynı eşyayı tekrar göndermeyi engelle, başarısız gönderilenleri atla
        private DateTime _whPendingAt = DateTime.MinValue;
        /// <summary>
        /// Last time the deposit loop made progress. 20 s without progress ends the warehouse
        /// phase.
        /// </summary>
        private DateTime _whLastProgressAt = DateTime.MinValue;
        /// <summary>
        /// Bag slots whose deposit failed or timed out in this phase. FindValuableToDeposit passes
        /// over them so the same item is not sent again.
        /// </summary>
        private readonly HashSet<byte> _whSkipInvSlots = new HashSet<byte>();
        /// <summary>
        /// Pet slots whose move to the bag failed, including the failure for a full bag.
        /// </summary>
        private readonly HashSet<byte> _whSkipPetSlots = new HashSet<byte>();
        /// <summary>
        /// Also 26 while a pet item moves to the player bag and 12 while a gold deposit is pending.
        /// 0 means nothing is awaited.
        /// </summary>
        private byte _whPendingOp;     // 2=player→depo, 1=depo içi birleştirme
        /// <summary>
        /// Source slot of the pending operation. 255 means none.
        /// </summary>
        private byte _whPendingSrc = 255;
        private byte _whPendingDst = 255;
        /// <summary>
        /// Incremented only by a successful result for op 2. It appears in the summary and timeout
        /// logs.
        /// </summary>
        private int _whDepositedCount; // gerçekten depoya aktarılan eşya adedi
        /// <summary>
        /// Successful in-storage merges, reported in the deposit summary.
        /// </summary>
        private int _whMergedCount;
        /// <summary>
        /// Caps the deposit and merge packets at 260 per warehouse visit.
        /// </summary>
        private int _whTotalOps;       // toplam işlem sayacı (sonsuz döngü koruması)
        /// <summary>
        /// Set by a bag-full result on a deposit, or when no free slot and no merge remain. Further
        /// deposits stop.
        /// </summary>
        private bool _whStorageFull;
        /// <summary>
        /// Set by the no-gold result. Bag and pet deposits stop.
        /// </summary>
        private bool _whNoGold;
        /// <summary>
        /// Merge queued after a deposit left a partial stack: (source storage slot, target storage
        /// slot, amount). It is sent before the next deposit.
        /// </summary>
        private Tuple<byte, byte, ushort>? _whPendingMerge;
        /// <summary>
        /// Ensures the gold deposit is sent at most once per warehouse phase.
        /// </summary>
        private bool _whGoldDepositSent;
        /// <summary>
        /// Ensures the storage list request is sent at most once per warehouse dialog.
        /// </summary>
        private bool _whOpenSent;
        /// <summary>
        /// Stays true once any storage list has been synced. Later visits then skip the request and
        /// use the cached contents.
        /// </summary>
        private bool _storageLoadedOnce;

        /// <summary>
        /// Records at teleport start that services had finished before walking to the gate.
        /// OnEnteredTownAfterTeleport then skips a second town routine at the destination.
        /// </summary>
        private bool _townServicesDoneBeforeGate;

        /// <summary>
        /// Sequence number for background NPC work. Each work item captures it and does its final
        /// cleanup only if it is unchanged, so any later close, abort or new operation cancels that
        /// cleanup.
        /// </summary>
        private volatile int _npcWorkSeq;

        /// <summary>
        /// Set by the recall designate ack. RunWalkToSpot stops waiting for the bind as soon as it
        /// becomes true.
        /// </summary>
        public volatile bool LastRecallBindSucceeded;
        /// <summary>
        /// Requests a recall-point bind at the gate before walking to the spot. It is set after
        /// arriving in the destination town.
        /// </summary>
        private bool _pendingRecallTownBind;
        /// <summary>
        /// Recall bind progress: 0 select the gate, 1 send the designate packet, 2 wait for the
        /// ack.
        /// </summary>
        private int _recallSubStep;
        /// <summary>
        /// Deadline for the bind. It starts 4 s after arrival and becomes 1.8 s after the designate
        /// packet is sent.
        /// </summary>
        private DateTime _recallWaitUntil = DateTime.MinValue;

        /// <summary>
        /// Shop operation awaiting a reply: 8 buy, 9 sell, 20 pet sell, 254 repair, 0 none. A reply
        /// or the 2.4 s timeout in IsWaitingShopAck clears it.
        /// </summary>
        private byte _shopPendingOp;
        /// <summary>
        /// Talk packets sent for the current dialog. StepOpenNpcDialog resends once at most.
        /// </summary>
        private int _shopTalkRetries;
        /// <summary>
        /// Makes the current shop routine close the NPC and move to the next phase on its next
        /// tick.
        /// </summary>
        private bool _shopDialogFailed;
        /// <summary>
        /// Set on the first bag-full result in a phase. Every later buy step in that phase computes
        /// a need of zero.
        /// </summary>
        private bool _shopBagFull;
        /// <summary>
        /// Set by a no-gold result from a buy or repair. Buys and repairs stop for the phase.
        /// </summary>
        private bool _shopNoGold;
        /// <summary>
        /// Last nonzero shop error. TryRunCustomBuyStep uses it to mark the custom item it just
        /// tried as done.
        /// </summary>
        private ushort _shopLastErr;
        /// <summary>
        /// Time the pending shop operation was sent.
        /// </summary>
        private DateTime _shopPendingAt = DateTime.MinValue;
        /// <summary>
        /// Time the last talk packet was sent. The 1.6 s resend and the 3.6 s failure are measured
        /// from it.
        /// </summary>
        private DateTime _shopTalkSentAt = DateTime.MinValue;
        /// <summary>
        /// Progress time for shop phases. Pots, grocery and stable give up after 15 s without
        /// progress, the blacksmith after 16 s.
        /// </summary>
        private DateTime _shopLastProgressAt = DateTime.MinValue;
        /// <summary>
        /// Custom buy ref ids finished or failed in this phase. FindNextCustomBuyForNpc skips them.
        /// </summary>
        private readonly HashSet<uint> _shopDoneCustomIds = new HashSet<uint>();
        /// <summary>
        /// Custom buy packets sent in this phase, capped at 24.
        /// </summary>
        private int _shopCustomIdx;
        /// <summary>
        /// Ref id of the custom buy sent last, so a following error can be pinned to it.
        /// </summary>
        private uint _shopLastCustomRef;

        /// <summary>
        /// Error code from a teleport gate request. 0 and 1 are not treated as a rejection.
        /// </summary>
        private ushort _teleportErrorCode;

        public TownLoopPhase Phase { get; private set; }
        public string StatusLabel { get; private set; }

        /// <summary>
        /// Starts Idle. Nothing runs until one of the Start or Begin methods, or a teleport arrival
        /// in town, enters a phase.
        /// </summary>
        public TownLoopController(BotEngine bot)
        {
            _bot = bot;
            Phase = TownLoopPhase.Idle;
            StatusLabel = "Beklemede";
        }

        public bool IsActive => Phase != TownLoopPhase.Idle;

        /// <summary>
        /// True while a dialog is open or the bot has selected an NPC. Tick skips the speed buff in
        /// this state so casting does not interrupt shop traffic.
        /// </summary>
        public bool IsInNpcInteraction => _npcDialogOpen || _activeNpcUid != 0;

        /// <summary>
        /// False while a manual interaction is flagged. Otherwise true inside the bot's session
        /// window or while a bot dialog is active. TouchBotNpcSession clears the manual flag again.
        /// </summary>
        public bool ShouldSuppressClientNpcAck
        {
            get
            {
                if (_manualNpcOverride)
                    return false;
                return DateTime.Now < _botNpcSessionUntil || _npcDialogOpen || _activeNpcUid != 0;
            }
        }

        /// <summary>
        /// Has no effect outside ReturningToTown. An immediate reject is retried by Tick after 1.4
        /// s. Any other interruption records only its first time, and reports within 0.7 s of the
        /// cast are ignored; Tick recasts once that time is 2 s old and the phase is at least 3.2 s
        /// old.
        /// </summary>
        public void NotifyReturnInterrupted(bool immediateReject)
        {
            if (Phase != TownLoopPhase.ReturningToTown) return;
            if (immediateReject)
            {
                _returnImmediateRetry = true;
                return;
            }
            if (_returnInterruptedAt == DateTime.MinValue &&
                (DateTime.Now - _phaseStarted).TotalSeconds >= 0.7)
                _returnInterruptedAt = DateTime.Now;
        }

        public bool TownServiceCompletedInTown => _townServiceCompletedInTown;
        /// <summary>
        /// Lets callers clear the completion mark so the next town arrival checks services again.
        /// </summary>
        public void ResetTownServiceCompleted() => _townServiceCompletedInTown = false;

        /// <summary>
        /// Remembers whether services were finished before a gate trip, clears the NPC path, and
        /// drops any phase other than Idle, return, reverse return or gate to Idle, because the
        /// teleport ends that phase's walk or dialog.
        /// </summary>
        public void OnTeleportStarted()
        {
            _townServicesDoneBeforeGate =
                (Phase == TownLoopPhase.UseTeleportGate || Phase == TownLoopPhase.WalkToTeleportGate)
                && _townServiceCompletedInTown;
            _townServiceCompletedInTown = false;
            _npcPath = null;
            _npcPathIdx = 0;
            if (Phase != TownLoopPhase.Idle
                && Phase != TownLoopPhase.ReturningToTown
                && Phase != TownLoopPhase.ReverseReturnToSpot
                && Phase != TownLoopPhase.UseTeleportGate
                && Phase != TownLoopPhase.WalkToTeleportGate)
            {
                _activeNpcUid = 0;
                _npcDialogOpen = false;
                Phase = TownLoopPhase.Idle;
                StatusLabel = "Işınlanılıyor...";
            }
        }

        /// <summary>
        /// Returns a copy so the caller is not affected when a reroute replaces _walkPath. Null
        /// outside WalkingToSpot or when the path is empty.
        /// </summary>
        public List<Waypoint>? GetActiveWalkPathSnapshot()
        {
            if (Phase != TownLoopPhase.WalkingToSpot || _walkPath == null || _walkPath.Count == 0)
                return null;
            return new List<Waypoint>(_walkPath);
        }

        /// <summary>
        /// Hotan raises the tier to at least 2 before indexing. For example, tier 0 gives
        /// HpPotRefIds[2], and tier 7 clamps to index 4.
        /// </summary>
        private static uint GetEffectiveHpPotRefId(TownCatalog? t, byte tier)
        {
            int effectiveTier = (t != null && t.Name == "Hotan") ? Math.Max(2, (int)tier) : tier;
            return HpPotRefIds[Math.Min(HpPotRefIds.Length - 1, effectiveTier)];
        }
        /// <summary>
        /// Same tier rule as HP pots, so it matches the Hotan slot layout that starts MP pots at
        /// tier 2.
        /// </summary>
        private static uint GetEffectiveMpPotRefId(TownCatalog? t, byte tier)
        {
            int effectiveTier = (t != null && t.Name == "Hotan") ? Math.Max(2, (int)tier) : tier;
            return MpPotRefIds[Math.Min(MpPotRefIds.Length - 1, effectiveTier)];
        }
        /// <summary>
        /// Donwhang raises pill tier to at least 1, which matches the fallback mapping where its
        /// first pill slot is PillRefIds[1].
        /// </summary>
        private static uint GetEffectivePillRefId(TownCatalog? t, byte tier)
        {
            int effectiveTier = (t != null && t.Name == "Donwhang") ? Math.Max(1, (int)tier) : tier;
            return PillRefIds[Math.Min(PillRefIds.Length - 1, effectiveTier)];
        }

        /// <summary>
        /// Drops head entries until one matches the reply's tab and slot; the ones passed over are
        /// treated as lost replies. For example, with (0,3,a),(0,5,b) queued, a reply for (0,5)
        /// discards the first entry and returns b. An empty or exhausted queue falls back to the
        /// slot table of the current phase.
        /// </summary>
        public uint ResolveBoughtRefObjId(byte tabIdx, byte slotIdx)
        {
            lock (_pendingBuyQueue)
            {
                while (_pendingBuyQueue.Count > 0)
                {
                    var exp = _pendingBuyQueue.Peek();
                    if (exp.Item1 == tabIdx && exp.Item2 == slotIdx)
                    {
                        _pendingBuyQueue.Dequeue();
                        return exp.Item3;
                    }
                    _pendingBuyQueue.Dequeue(); // kaybolan paketleri süpür
                }
            }
            return FallbackShopRefObjId(tabIdx, slotIdx);
        }

        /// <summary>
        /// Mapping depends on the current phase and town, with Jangan used when no town is set.
        /// Returns 0 when no rule matches.
        /// </summary>
        private uint FallbackShopRefObjId(byte tabIdx, byte slotIdx)
        {
            TownCatalog t = _town ?? TownCatalog.Jangan;
            if (Phase == TownLoopPhase.BuyPotions)
            {
                if (t.Name == "Hotan" && tabIdx == 0)
                {
                    // Hotan tab 0 starts HP at tier 2: slot 1 gives HpPotRefIds[3], slots 3 to 5
                    // give MP tiers 2 to 4, and slots 6 to 10 give pill tiers 0 to 4.
                    if (slotIdx <= 2) return HpPotRefIds[2 + slotIdx];
                    if (slotIdx >= 3 && slotIdx <= 5) return MpPotRefIds[slotIdx - 1];
                    if (slotIdx >= 6 && slotIdx <= 10) return PillRefIds[slotIdx - 6];
                }
                else if (t.Name == "Donwhang" && tabIdx == 0)
                {
                    // Donwhang has five HP and five MP slots. Its four pill slots 10 to 13 map to
                    // pill tiers 1 to 4.
                    if (slotIdx <= 4) return HpPotRefIds[slotIdx];
                    if (slotIdx >= 5 && slotIdx <= 9) return MpPotRefIds[slotIdx - 5];
                    if (slotIdx >= 10 && slotIdx <= 13) return PillRefIds[1 + (slotIdx - 10)];
                }
                else
                {
                    if (tabIdx == 0)
                    {
                        // Default layout is five slots each for HP, MP and pills in that order.
                        // For example, slot 12 gives PillRefIds[2].
                        if (slotIdx <= 4) return HpPotRefIds[slotIdx];
                        if (slotIdx >= 5 && slotIdx <= 9) return MpPotRefIds[slotIdx - 5];
                        if (slotIdx >= 10 && slotIdx <= 14) return PillRefIds[slotIdx - 10];
                    }
                }
            }
            else if (Phase == TownLoopPhase.RepairAndSellAndArrows)
            {
                if (tabIdx == t.ArrowTab && slotIdx == t.ArrowSlot) return ArrowRefId;
            }
            else if (Phase == TownLoopPhase.BuyReturnScrolls)
            {
                if (tabIdx == t.ReturnScrollTab && slotIdx == t.ReturnScrollSlot) return ReturnScrollRefId;
                // The slot right after the return scroll slot holds the special return item. The
                // byte cast means a slot of 255 would wrap to 0.
                if (tabIdx == t.ReturnScrollTab && slotIdx == (byte)(t.ReturnScrollSlot + 1)) return ReturnSpecialRefId;
                if (tabIdx == t.SpeedDrugTab && slotIdx == t.SpeedDrugSlot) return SpeedDrugRefId;
                if (tabIdx == t.SpeedDrugTab && slotIdx == (byte)(t.SpeedDrugSlot + 1)) return SpeedDrugMaxRefId;
                // The void rondo is one slot before the rondo. The RondoSlot > 0 check keeps the
                // subtraction from wrapping to 255.
                if (tabIdx == t.RondoTab && t.RondoSlot > 0 && slotIdx == (byte)(t.RondoSlot - 1)) return VoidRondoRefId;
                if (tabIdx == t.RondoTab && slotIdx == t.RondoSlot) return RondoRefId;
            }
            else if (Phase == TownLoopPhase.BuyStableSupplies)
            {
                if (tabIdx == t.HorseTab)
                {
                    // HorseSlots and HorseRefIds are parallel arrays by tier. The loop stops at
                    // the shorter of the two.
                    for (int i = 0; i < t.HorseSlots.Length && i < HorseRefIds.Length; i++)
                        if (t.HorseSlots[i] == slotIdx) return HorseRefIds[i];
                }
                if (tabIdx == t.PetSupplyTab)
                {
                    // Slots 0, 1 and 5 are checked in this order around the town's own pet slots,
                    // so a town pet slot equal to 0 or 1 resolves to the fixed id instead.
                    if (slotIdx == 0) return 2143u;
                    if (slotIdx == 1) return 2144u;
                    if (slotIdx == t.PetHpSlot) return PetHpRefId;
                    if (slotIdx == t.PetHgpSlot) return PetHgpRefId;
                    if (slotIdx == t.PetReviveSlot) return PetReviveRefId;
                    if (slotIdx == t.PetCureSlot) return PetCureRefId;
                    if (slotIdx == 5) return 9227u;
                }
            }
            return 0u;
        }

        /// <summary>
        /// Only ever extends the window, never shortens it. For example, a 6 s touch just after a
        /// 12 s touch leaves the 12 s end in place. It also clears the manual override.
        /// </summary>
        public void TouchBotNpcSession(double seconds = 12)
        {
            _manualNpcOverride = false;
            DateTime until = DateTime.Now.AddSeconds(seconds);
            if (until > _botNpcSessionUntil)
                _botNpcSessionUntil = until;
        }

        /// <summary>
        /// Ends the bot window and empties the expected-buy queue, so purchases the player makes by
        /// hand are not matched against the bot's queued entries.
        /// </summary>
        public void NotifyManualClientNpcInteraction()
        {
            _manualNpcOverride = true;
            _botNpcSessionUntil = DateTime.MinValue;
            lock (_pendingBuyQueue)
            {
                _pendingBuyQueue.Clear();
            }
        }

        /// <summary>
        /// Extends the window only when it is still running and no manual interaction is flagged,
        /// so a dialog the player opens does not start a bot session.
        /// </summary>
        public void OnNpcDialogOpened()
        {
            _npcDialogOpen = true;
            _shopDialogFailed = false;
            if (!_manualNpcOverride && DateTime.Now < _botNpcSessionUntil)
                TouchBotNpcSession(12);
        }
        /// <summary>
        /// Ignored while Idle. Otherwise the active shop or warehouse routine sees the flag on its
        /// next tick and moves on.
        /// </summary>
        public void OnNpcDialogError(ushort err)
        {
            if (Phase == TownLoopPhase.Idle) return;
            _shopDialogFailed = true;
            _bot.AddLog("warn", $"NPC diyalog hatası (kod: 0x{err:X4}).");
        }

        /// <summary>
        /// Clears the 254 repair marker and the close delay. The no-gold code stops further repairs
        /// through _shopNoGold; any other error is kept in _shopLastErr.
        /// </summary>
        public void OnRepairAck(bool ok, ushort err)
        {
            _lastShopOpSent = DateTime.MinValue;
            if (_shopPendingOp == 254)
            {
                _shopPendingOp = 0;
                _shopLastProgressAt = DateTime.Now;
            }
            if (!ok)
            {
                if (err == 0x1C07)
                {
                    _shopNoGold = true;
                    _bot.AddLog("warn", "⚠ Tamir için yeterli altın yok (0x1C07).");
                }
                else
                {
                    _shopLastErr = err;
                }
            }
        }

        /// <summary>
        /// Recorded only during the two gate phases. RunTeleportGateRoutine checks it after sending
        /// the request.
        /// </summary>
        public void OnTeleportError(ushort err)
        {
            if (Phase == TownLoopPhase.UseTeleportGate || Phase == TownLoopPhase.WalkToTeleportGate)
            {
                _teleportErrorCode = err;
                _bot.AddLog("warn", $"Işınlayıcı kapı hatası (kod: 0x{err:X4}).");
            }
        }
        /// <summary>
        /// Success sets the flag that RunWalkToSpot polls. A failure is only logged.
        /// </summary>
        public void OnDesignateRecallAck(bool ok, ushort err)
        {
            if (ok)
            {
                LastRecallBindSucceeded = true;
                _bot.AddLog("green", "★ Şehir Return (Recall) noktası yeni şehre kaydedildi (0x7059).");
            }
            else
                _bot.AddLog("warn", $"Recall noktası kaydedilemedi (0xB059: 0x{err:X4}).");
        }

        /// <summary>
        /// Picks the gate for the bind in this order: the town's gate spec, then the nearest
        /// tracked NPC whose ref id is in a fixed list. Returns false if neither is found. It
        /// returns true as soon as the select and designate packets are queued, not when the bind
        /// succeeds.
        /// </summary>
        public bool SendDesignateRecallPoint(uint gateNpcUid = 0)
        {
            TownCatalog? t = _town ?? TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
            if (gateNpcUid == 0 && t?.TeleportGate is not null)
                gateNpcUid = FindNearbyNpcUid(t.TeleportGate);
            if (gateNpcUid == 0)
            {
                lock (_bot.StateLock)
                    gateNpcUid = _bot.State.Npcs.Values.Where(static n =>
                        n.RefObjId == 2094 || n.RefObjId == 2095 || n.RefObjId == 2096 ||
                        n.RefObjId == 19554 || n.RefObjId == 19555 || n.RefObjId == 27753)
                        .OrderBy(n => Dist(_bot.State.WorldX, _bot.State.WorldY, n.WorldX, n.WorldY))
                        .Select(static n => n.UniqueId)
                        .FirstOrDefault();
            }

            if (gateNpcUid == 0) return false;

            LastRecallBindSucceeded = false;
            // Captured so the background cleanup below is skipped if anything bumps the sequence
            // in the meantime.
            int designateSeq = ++_npcWorkSeq;
            TouchBotNpcSession(8);
            uint gateUid = gateNpcUid;
            // The select, wait and designate sequence runs on a thread-pool thread so the sleeps
            // do not block Tick.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    SendSelectNpc(gateUid);
                    // Gives the select time to take effect before the designate packet is sent.
                    Thread.Sleep(160);
                    TouchBotNpcSession(6);
                    var recallPkt = new SilkroadPacket(0x7059, encrypted: false);
                    recallPkt.WriteUInt(gateUid);
                    _bot.Proxy.SendToAgentServer(recallPkt);
                    Thread.Sleep(300);
                    // Clears dialog state only if no newer operation started and the loop is idle,
                    // so an active town phase keeps its own NPC state.
                    if (designateSeq == _npcWorkSeq && Phase == TownLoopPhase.Idle)
                    {
                        _activeNpcUid = 0;
                        _npcDialogOpen = false;
                    }
                }
                catch
                {
                }
            });
            return true;
        }

        /// <summary>
        /// A pending gold deposit (12) is cleared when the ack is for op 12 or reports failure. A
        /// pending shop op is cleared on failure, on op 0 (which matches anything), or on the same
        /// op.
        /// </summary>
        public void OnStorageOpAck(bool ok = true, byte op = 0)
        {
            _lastShopOpSent = DateTime.MinValue;
            DateTime now = DateTime.Now;
            if (Phase == TownLoopPhase.DepositValuables && _whPendingOp == 12)
            {
                if (op == 12 || !ok)
                {
                    _whPendingOp = 0;
                    _whLastProgressAt = now;
                }
            }
            if (_shopPendingOp != 0)
            {
                if (!ok || op == 0 || op == _shopPendingOp)
                {
                    _shopPendingOp = 0;
                    _shopLastProgressAt = now;
                }
            }
        }

        /// <summary>
        /// In shop phases it clears the pending op and turns the bag-full and no-gold codes into
        /// phase-wide stop flags, logged once each. In the deposit phase it completes or fails the
        /// pending move.
        /// </summary>
        public void OnStorageMoveResult(bool ok, byte op, byte src, byte dst, ushort err)
        {
            _lastShopOpSent = DateTime.MinValue;
            DateTime now = DateTime.Now;
            if (Phase == TownLoopPhase.BuyPotions || Phase == TownLoopPhase.RepairAndSellAndArrows
                || Phase == TownLoopPhase.BuyReturnScrolls || Phase == TownLoopPhase.BuyStableSupplies)
            {
                // Op 0 matches any pending operation, the same rule as in OnStorageOpAck.
                if (_shopPendingOp != 0 && (!ok || op == 0 || op == _shopPendingOp))
                {
                    _shopPendingOp = 0;
                    _shopLastProgressAt = now;
                }
                if (!ok)
                {
                    _shopLastErr = err;
                    if (err == 0x1807 && !_shopBagFull)
                    {
                        _shopBagFull = true;
                        if (Phase == TownLoopPhase.BuyPotions)
                            _townHitBagFullAtPotion = true;
                        _bot.AddLog("warn", "⚠ Çanta dolu — alışveriş erken sonlandırıldı (0x1807).");
                        return;
                    }
                    if (err == 0x180F && !_shopNoGold)
                    {
                        _shopNoGold = true;
                        _bot.AddLog("warn", "⚠ Yeterli altın yok — alışveriş durduruldu (0x180F).");
                        return;
                    }
                    if (err != 0x1807 && err != 0x180F)
                        _bot.AddLog("info", $"NPC işlem yanıtı (kod: 0x{err:X4}).");
                }
                return;
            }

            if (Phase != TownLoopPhase.DepositValuables || _whPendingOp == 0)
                return;

            if (ok)
            {
                // A success for a different op than the pending one is ignored, so a late reply
                // cannot complete the wrong move.
                if (op != _whPendingOp)
                    return;
                _whLastProgressAt = now;
                if (op == 2)
                {
                    _whDepositedCount++;
                    lock (_bot.StateLock)
                    {
                        // Queues a merge when the new deposit is a partial stack and another
                        // partial stack of the same item exists. For example, 30 of 50 put in dst
                        // and 45 of 50 in slot 7 gives a room of 5 and queues moving 5 from dst to
                        // slot 7. This needs StorageItems to already hold the item at dst.
                        if (StorageItems.TryGetValue(dst, out InventoryItem? dep) && dep.Meta != null
                            && dep.Meta.MaxStack > 1 && dep.Quantity > 0 && dep.Quantity < dep.Meta.MaxStack)
                        {
                            InventoryItem? mergeTarget = StorageItems.Values
                                .Where(s => s.Slot != dst && s.RefObjId == dep.RefObjId && s.Meta != null && s.Quantity > 0 && s.Quantity < s.Meta.MaxStack)
                                .OrderBy(s => s.Slot)
                                .FirstOrDefault();
                            if (mergeTarget != null)
                            {
                                int room = mergeTarget.Meta!.MaxStack - mergeTarget.Quantity;
                                ushort amt = (ushort)Math.Min(dep.Quantity, room);
                                if (amt > 0)
                                    _whPendingMerge = Tuple.Create(dst, mergeTarget.Slot, amt);
                            }
                        }
                    }
                }
                else if (op == 1)
                {
                    _whMergedCount++;
                }
                _whPendingOp = 0;
                _whPendingSrc = 255;
                _whPendingDst = 255;
                return;
            }

            // The bag-full code means a full storage for a deposit, but a full player bag for a
            // pet-to-bag move. Only that pet slot is then skipped.
            if (err == 0x1807)
            {
                if (_whPendingOp == 2)
                {
                    _whStorageFull = true;
                    _bot.AddLog("warn", $"⚠ Depo tamamen dolu ({StorageItems.Count}/{StorageCapacity}) — kalan eşyalar çantada bırakıldı.");
                }
                else if (_whPendingOp == 26)
                {
                    _whSkipPetSlots.Add(_whPendingSrc);
                    _bot.AddLog("warn", "⚠ Oyuncu çantası dolu — Pet eşyası çekilemedi (Pet Slot " + _whPendingSrc + ").");
                }
            }
            else if (err == 0x180F)
            {
                _whNoGold = true;
                _bot.AddLog("warn", "⚠ Depolama ücreti için yeterli altın yok — eşya depolama durduruldu.");
            }
            else if (_whPendingOp == 12)
            {
                _bot.AddLog("warn", $"⚠ Altın depolanamadı (kod: 0x{err:X4}).");
            }
            else if (_whPendingOp == 2 && _whPendingSrc != 255)
            {
                _whSkipInvSlots.Add(_whPendingSrc);
                string itemName = "";
                lock (_bot.StateLock)
                {
                    if (_bot.State.Inventory.TryGetValue(_whPendingSrc, out InventoryItem? inv) && inv.Meta != null)
                        itemName = " (" + inv.Meta.DisplayName + ")";
                }
                _bot.AddLog("info", $"Depolanamayan eşya atlandı [Slot {_whPendingSrc}]{itemName} (kod: 0x{err:X4}).");
            }
            else if (_whPendingOp == 26 && _whPendingSrc != 255)
            {
                _whSkipPetSlots.Add(_whPendingSrc);
                _bot.AddLog("info", $"Petten taşınamayan eşya atlandı [Pet Slot {_whPendingSrc}] (kod: 0x{err:X4}).");
            }
            // Every failure also drops a queued merge, because it was computed from a deposit that
            // did not complete.
            _whPendingOp = 0;
            _whPendingSrc = 255;
            _whPendingDst = 255;
            _whPendingMerge = null;
        }

        /// <summary>
        /// An empty packet and result 1 both count as closed. Result 2 counts as closed only with
        /// error 0x1C0D; other errors leave the flag set so TryCloseNpcAndWait resends the close.
        /// </summary>
        public void OnNpcDialogCloseAck(SilkroadPacket p)
        {
            if (p == null || p.Length < 1)
            {
                _npcDialogOpen = false;
                return;
            }
            byte result = p.ReadByte();
            if (result == 1)
            {
                _npcDialogOpen = false;
                return;
            }
            if (result == 2 && p.Remaining >= 2)
            {
                ushort err = p.ReadUShort();
                if (err == 0x1C0D)
                    _npcDialogOpen = false;
            }
        }

        /// <summary>
        /// Returns true once the NPC is closed. It waits 850 ms after the last shop packet, sends a
        /// close on the first call, resends while the dialog flag stays set up to 6 sends, and then
        /// clears the state by force. So at least one extra tick passes after the first close even
        /// when the ack arrives quickly.
        /// </summary>
        private bool TryCloseNpcAndWait(DateTime now)
        {
            if (_activeNpcUid == 0 && !_npcDialogOpen)
                return true;
            if (_lastShopOpSent != DateTime.MinValue && (now - _lastShopOpSent).TotalMilliseconds < 850)
                return false;
            if (_closeRetries == 0)
            {
                // SendCloseNpc sends nothing when _activeNpcUid is 0, but the counter still
                // advances so the wait still ends.
                SendCloseNpc();
                _closeRetries = 1;
                _lastStepSent = now;
                return false;
            }
            if (_npcDialogOpen && _closeRetries < 6)
            {
                SendCloseNpc();
                _closeRetries++;
                _lastStepSent = now;
                return false;
            }
            _npcDialogOpen = false;
            _activeNpcUid = 0;
            _closeRetries = 0;
            return true;
        }

        /// <summary>
        /// Bumps the sequence even when nothing is open, which cancels the cleanup of any queued
        /// withdraw or recall work item.
        /// </summary>
        private void CloseActiveNpcIfOpen()
        {
            _npcWorkSeq++;
            if (_activeNpcUid != 0 || _npcDialogOpen)
            {
                SendCloseNpc();
                _activeNpcUid = 0;
                _npcDialogOpen = false;
                _closeRetries = 0;
            }
        }

        /// <summary>
        /// Bumps the sequence before the Idle check, so background work is cancelled even when the
        /// loop is already idle. It then clears the NPC, mount and deposit state.
        /// </summary>
        public void Abort(string? reason = null)
        {
            _npcWorkSeq++;
            if (Phase == TownLoopPhase.Idle)
                return;
            CloseActiveNpcIfOpen();
            _bot.Horse.EnsureDismounted(false);
            _whPendingOp = 0;
            _whPendingSrc = 255;
            _whPendingDst = 255;
            _whPendingAt = DateTime.MinValue;
            _whLastProgressAt = DateTime.MinValue;
            _whPendingMerge = null;
            Phase = TownLoopPhase.Idle;
            StatusLabel = "Beklemede";
            if (!string.IsNullOrEmpty(reason))
                _bot.AddLog("info", "Şehir döngüsü durduruldu: " + reason);
        }

        /// <summary>
        /// Does nothing while the job or fortress lock is active. In a town region the routine
        /// starts at once. Otherwise the return scroll is used and Tick watches for the region
        /// change. Without a scroll, the warning is logged and the loop aborts without a reason
        /// text.
        /// </summary>
        public void StartReturnToTown(string reason)
        {
            if (_bot.State.IsJobOrFortressLocked)
                return;
            _bot.AddLog("warn", reason + " → Şehir döngüsü başlatılıyor (Return Scroll)...");
            if (_bot.Mellezo != null)
                _bot.Mellezo.TriggerSoundEvent("ReturningToTown", reason, false);
            if (_bot.Db.IsSafeTownRegion(_bot.State.RegionId))
            {
                BeginTownRoutine();
                return;
            }
            InventoryItem? scroll = _bot.FindInventoryItem(ItemKind.ReturnScroll);
            if (scroll != null)
            {
                _bot.SendUseInventoryItem(scroll);
                EnterPhase(TownLoopPhase.ReturningToTown, "Şehre dönülüyor...");
                return;
            }
            _bot.AddLog("warn", "Çantada Return Scroll bulunamadı — yürüyerek güvenli bekleniyor.");
            Abort(null);
        }

        /// <summary>
        /// Clears the per-visit flags, closes any NPC, dismounts and detects the town. The potion
        /// phase comes first, and each walk phase skips its NPC when nothing is needed there.
        /// </summary>
        public void BeginTownRoutine()
        {
            if (_bot.State.IsJobOrFortressLocked)
            {
                Abort("Job/Kale kilidi");
                return;
            }
            CloseActiveNpcIfOpen();
            _townServiceCompletedInTown = false;
            _revisitedPotionAfterSell = false;
            _townHitBagFullAtPotion = false;
            _soldTrashCount = 0;
            _bot.Horse.EnsureDismounted(false);
            // DetectTown's result is used without a null check here and throughout the phases.
            _town = TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
            _bot.AddLog("gold", "Şehir döngüsü başladı (" + _town.Name + "): Pot → Demirci/Tamir → Return → Ahır → Depo → Slota Dönüş.");
            EnterPhase(TownLoopPhase.WalkToPotionNpc, _town.Name + " · İksirciye yürünüyor");
        }

        /// <summary>
        /// Gives the stock level below which buying starts. For example, target 200, gap 25, floor
        /// 10 gives 175; target 20 gives max(10, -5) = 10; target 8 (at or below floor) gives 4;
        /// target 1 gives 1. Zero or negative targets give 0, which disables the trigger.
        /// </summary>
        private static int BuyTriggerThreshold(int target, int minGap, int floor)
        {
            if (target <= 0)
                return 0;
            if (target > floor)
                return Math.Max(floor, target - minGap);
            return Math.Max(1, target / 2);
        }

        /// <summary>
        /// Purchases still top up to the full target. For example, HP target 200 with 180 in the
        /// bag is not below 175, so no visit is triggered for HP alone.
        /// </summary>
        public bool NeedsPotionShopping()
        {
            if (_bot.Config.TownBuyHpTarget > 0 && _bot.CountInventoryItems(ItemKind.HpPot) < BuyTriggerThreshold(_bot.Config.TownBuyHpTarget, 25, 10))
                return true;
            if (_bot.Config.TownBuyMpTarget > 0 && _bot.CountInventoryItems(ItemKind.MpPot) < BuyTriggerThreshold(_bot.Config.TownBuyMpTarget, 25, 10))
                return true;
            if (_bot.Config.TownBuyPillTarget > 0 && _bot.CountInventoryItems(ItemKind.UniversalPill) < BuyTriggerThreshold(_bot.Config.TownBuyPillTarget, 15, 5))
                return true;
            if (HasPendingCustomBuyForNpc("Potion")) return true;
            return false;
        }

        /// <summary>
        /// Repair triggers when any equipped item is below 95% durability. Selling triggers when
        /// trash is in the bag or the pet, and arrows trigger only when low-arrow return is on or
        /// the pacheon preset is chosen.
        /// </summary>
        public bool NeedsBlacksmithShopping()
        {
            bool repairAndSell = _bot.Config.GetBool("Town_RepairAndSell", true);
            if (repairAndSell && _bot.State.MinEquipDurabilityPct < 95)
                return true;
            if (repairAndSell && FindTrashToSell() != null)
                return true;
            if (repairAndSell && _bot.PickPet.FindTrashInPet() != null)
                return true;
            if (_bot.Config.ReturnLowArrow || _bot.Config.PresetId == "pacheon")
            {
                if (_bot.Config.TownBuyArrowTarget > 0 && _bot.CountInventoryItems(ItemKind.Arrow) < BuyTriggerThreshold(_bot.Config.TownBuyArrowTarget, 200, 100))
                    return true;
            }
            if (HasPendingCustomBuyForNpc("Blacksmith")) return true;
            return false;
        }

        private bool ShouldBuyVoidRondo()
        {
            return _bot.Config.GetBool("Dis_UseVoidRondo", false);
        }

        /// <summary>
        /// Scans the user's custom buy list in order and returns the first enabled entry for this
        /// NPC kind that is not yet done and is still below target. Entries the town cannot place
        /// in its shop are kept only in Jangan, where the entry's own tab and slot are used.
        /// Entries above the character level are skipped.
        /// </summary>
        private CustomTownBuyEntry? FindNextCustomBuyForNpc(string npcKind)
        {
            TownCatalog town = _town ?? TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
            if (_bot.Mellezo == null)
                return null;
            for (int i = 0; i < _bot.Mellezo.CustomTownBuys.Count; i++)
            {
                CustomTownBuyEntry entry = _bot.Mellezo.CustomTownBuys[i];
                if (entry == null || !entry.Enabled || entry.TargetQuantity <= 0 || entry.RefObjId == 0
                    || !string.Equals(entry.NpcKind, npcKind, StringComparison.OrdinalIgnoreCase)
                    || _shopDoneCustomIds.Contains(entry.RefObjId))
                    continue;
                if (!town.ResolveTownItemTabSlot(entry.RefObjId, out _, out _) && town.Name != "Jangan")
                    continue;
                if (_bot.Db.Items.TryGetValue(entry.RefObjId, out ItemEntry? item) && item != null)
                {
                    if (item.ReqLevel > _bot.State.Level)
                        continue;
                    // When the built-in target for the same kind already covers the custom target,
                    // the entry is skipped so the same stock is not bought twice.
                    if (item.Kind == ItemKind.HpPot && _bot.Config.TownBuyHpTarget > 0 && entry.TargetQuantity <= _bot.Config.TownBuyHpTarget)
                        continue;
                    if (item.Kind == ItemKind.MpPot && _bot.Config.TownBuyMpTarget > 0 && entry.TargetQuantity <= _bot.Config.TownBuyMpTarget)
                        continue;
                    if (item.Kind == ItemKind.UniversalPill && _bot.Config.TownBuyPillTarget > 0 && entry.TargetQuantity <= _bot.Config.TownBuyPillTarget)
                        continue;
                    if (item.Kind == ItemKind.HorseScroll && _bot.Config.TownBuyHorseTarget > 0 && entry.TargetQuantity <= _bot.Config.TownBuyHorseTarget)
                        continue;
                }
                // Counted by exact ref id, so other tiers of the same kind do not count toward
                // this entry.
                if (_bot.CountInventoryItemsByRefObjId(entry.RefObjId) < entry.TargetQuantity)
                    return entry;
            }
            return null;
        }

        private bool HasPendingCustomBuyForNpc(string npcKind)
        {
            return FindNextCustomBuyForNpc(npcKind) != null;
        }

        /// <summary>
        /// Each test is the same one the matching walk phase uses to decide whether to stop at that
        /// NPC.
        /// </summary>
        public bool NeedsAnyTownService()
        {
            return NeedsPotionShopping() || NeedsBlacksmithShopping() || NeedsGroceryShopping()
                || NeedsStableShopping() || HasItemsToDeposit() || NeedGoldDeposit();
        }

        /// <summary>
        /// Picks the way back in this order: a reverse return scroll (when enabled and in a town
        /// region), a gate crossing when the area lies on another continent town, and otherwise a
        /// walked route. With no route, it logs and returns without entering a walk phase.
        /// </summary>
        public void StartWalkToSpotOnly()
        {
            if (_bot.State.IsJobOrFortressLocked)
                return;
            CloseActiveNpcIfOpen();
            if (_bot.Config.UseReverseReturnToSpot && _bot.Db.IsSafeTownRegion(_bot.State.RegionId))
            {
                InventoryItem? reverseScroll = _bot.FindInventoryItem(ItemKind.ReverseReturnScroll);
                if (reverseScroll != null)
                {
                    _bot.AddLog("gold", "★ Reverse Return Scroll ile doğrudan kasılma noktasına ışınlanılıyor...");
                    EnterPhase(TownLoopPhase.ReverseReturnToSpot, "Reverse Return ile slota dönülüyor...");
                    return;
                }
            }
            if (_bot.Config.AreaConfigured && _bot.Db.IsSafeTownRegion(_bot.State.RegionId))
            {
                TownCatalog currentTown = TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
                TownCatalog targetTown = TownCatalog.DetectContinentTown(_bot.Config.AreaCenterX, _bot.Config.AreaCenterY);
                if (currentTown.Name != targetTown.Name && currentTown.TeleportGate != null)
                {
                    _town = currentTown;
                    // Jangan and Hotan both use destination id 2 whatever the target town is.
                    // Other towns use the target town's own TeleportId.
                    if (currentTown.Name == "Jangan")
                        _pendingTeleportTargetId = 2u;
                    else if (currentTown.Name == "Hotan")
                        _pendingTeleportTargetId = 2u;
                    else
                        _pendingTeleportTargetId = targetTown.TeleportId;
                    _resumeSpotWalkAfterTeleport = true;
                    _bot.AddLog("gold", $"★ Kıtalar arası geçiş: {currentTown.Name} → {targetTown.Name} ışınlayıcı kapısına yürünüyor...");
                    EnterPhase(TownLoopPhase.WalkToTeleportGate, currentTown.Name + " · Işınlayıcıya yürünüyor");
                    return;
                }
            }
            PrepareSpotRoute();
            if (_walkPath.Count == 0)
            {
                _bot.AddLog("warn", "Yürünecek rota bulunamadı. Lütfen bir hazır rota seçin veya kasılma alanı belirleyin.");
                return;
            }
            EnterPhase(TownLoopPhase.WalkingToSpot, $"Slota yürünüyor (1/{_walkPath.Count})");
        }

        /// <summary>
        /// Clears the cached storage and starts a new chunk buffer, so a storage list from an
        /// earlier open is never mixed in.
        /// </summary>
        public void OnStorageOpenStart(ulong gold)
        {
            lock (_bot.StateLock)
            {
                StorageGold = gold;
                StorageItems.Clear();
                StorageUsedSlots.Clear();
                _storageStream = new MemoryStream();
                _storageLoaded = false;
            }
        }

        /// <summary>
        /// Creates the buffer if the start message was not seen, so chunks still collect in order.
        /// </summary>
        public void OnStorageDataChunk(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return;
            lock (_bot.StateLock)
            {
                if (_storageStream == null)
                    _storageStream = new MemoryStream();
                _storageStream.Write(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Parses the collected bytes outside the lock as a capacity byte, a count byte and then
        /// count items, stopping early when fewer than 9 bytes remain. A parse error is logged and
        /// the items read so far are kept. Fewer than 2 bytes only marks storage as loaded, with
        /// the caches left as cleared by the start.
        /// </summary>
        public void OnStorageOpenCompleted()
        {
            byte[]? data = null;
            lock (_bot.StateLock)
            {
                if (_storageStream != null && _storageStream.Length >= 2)
                    data = _storageStream.ToArray();
                _storageStream = null;
            }
            if (data != null)
            {
                var items = new Dictionary<byte, InventoryItem>();
                var usedSlots = new HashSet<byte>();
                byte capacity = StorageCapacity;
                try
                {
                    var pkt = new SilkroadPacket(0x3049, data, false, false);
                    capacity = pkt.ReadByte();
                    byte count = pkt.ReadByte();
                    for (int i = 0; i < count && pkt.Remaining >= 9; i++)
                    {
                        InventoryItem? item = _bot.ReadInventoryItem(pkt);
                        if (item != null)
                        {
                            items[item.Slot] = item;
                            usedSlots.Add(item.Slot);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _bot.AddLog("warn", "Depo paketi çözümleme uyarısı: " + ex.Message);
                }
                lock (_bot.StateLock)
                {
                    // A capacity outside 30 to 240 is ignored and the previous value stays.
                    if (capacity >= 30 && capacity <= 240)
                        StorageCapacity = capacity;
                    StorageItems.Clear();
                    StorageUsedSlots.Clear();
                    foreach (KeyValuePair<byte, InventoryItem> kv in items)
                        StorageItems[kv.Key] = kv.Value;
                    foreach (byte slot in usedSlots)
                        StorageUsedSlots.Add(slot);
                    _storageLoaded = true;
                    _storageLoadedOnce = true;
                }
                _bot.AddLog("green", $"Depo senkronize edildi: {items.Count}/{StorageCapacity} dolu slot · {StorageGold:N0} Gold.");
                return;
            }
            _storageLoaded = true;
            _storageLoadedOnce = true;
        }

        /// <summary>
        /// A success or error 0x1C0E also ends the wait for the storage list, so the deposit step
        /// can go on with the cached slots.
        /// </summary>
        public void OnStorageOpenReply(bool ok, ushort err)
        {
            if (ok || err == 0x1C0E)
            {
                lock (_bot.StateLock)
                {
                    _storageLoaded = true;
                    _storageLoadedOnce = true;
                }
            }
        }

        /// <summary>
        /// Withdraws one storage slot into the first free bag slot. When the dialog is open and
        /// storage is loaded, it sends at once. Otherwise a background item selects, talks,
        /// optionally opens storage, then withdraws. True means a packet was sent or queued, not
        /// that the item arrived.
        /// </summary>
        public bool SendWithdrawFromStorage(byte storageSlot)
        {
            uint npcUid = _activeNpcUid;
            bool needDialog = !_npcDialogOpen || npcUid == 0;
            if (npcUid == 0)
            {
                TownCatalog? t = _town ?? TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
                if (t != null && t.WarehouseNpc != null)
                    npcUid = FindNearbyNpcUid(t.WarehouseNpc);
            }
            if (npcUid == 0)
                return false;

            byte freeInv = 255;
            lock (_bot.StateLock)
            {
                // Starts at 13 because slots 0 to 12 are the ones the repair step treats as
                // equipped gear. The search stops at the bag capacity and below 120.
                for (byte s = 13; s < _bot.State.InventoryCapacity && s < 120; s++)
                {
                    if (!_bot.State.Inventory.ContainsKey(s))
                    {
                        freeInv = s;
                        break;
                    }
                }
            }
            if (freeInv == 255)
                return false;

            TouchBotNpcSession(12);
            if (!needDialog && _storageLoaded)
            {
                var pkt = new SilkroadPacket(0x7034, encrypted: false);
                pkt.WriteByte(3);
                pkt.WriteByte(storageSlot);
                pkt.WriteByte(freeInv);
                pkt.WriteUInt(npcUid);
                _bot.Proxy.SendToAgentServer(pkt);
                _lastShopOpSent = DateTime.Now;
                return true;
            }

            uint targetNpc = npcUid;
            // The storage open packet is sent only if storage has never been synced, since a
            // cached list is enough to name the slot.
            bool needLoad = !_storageLoaded && !_storageLoadedOnce;
            int seq = ++_npcWorkSeq;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    TouchBotNpcSession(12);
                    SendSelectNpc(targetNpc);
                    Thread.Sleep(220);
                    SendTalkNpc(targetNpc, 3);
                    Thread.Sleep(320);
                    if (needLoad)
                    {
                        var openPkt = new SilkroadPacket(0x703C, encrypted: false);
                        openPkt.WriteUInt(targetNpc);
                        openPkt.WriteByte(0);
                        _bot.Proxy.SendToAgentServer(openPkt);
                        Thread.Sleep(450);
                    }
                    TouchBotNpcSession(12);
                    var withdrawPkt = new SilkroadPacket(0x7034, encrypted: false);
                    withdrawPkt.WriteByte(3);
                    withdrawPkt.WriteByte(storageSlot);
                    withdrawPkt.WriteByte(freeInv);
                    withdrawPkt.WriteUInt(targetNpc);
                    _bot.Proxy.SendToAgentServer(withdrawPkt);
                    _lastShopOpSent = DateTime.Now;
                    // Waits for the withdraw reply before the cleanup check below.
                    Thread.Sleep(550);
                    // Closes the NPC only when no newer operation has started and the loop is
                    // idle, so a running town phase keeps its dialog.
                    if (seq == _npcWorkSeq && Phase == TownLoopPhase.Idle)
                    {
                        var closePkt = new SilkroadPacket(0x704B, encrypted: false);
                        closePkt.WriteUInt(targetNpc);
                        _bot.Proxy.SendToAgentServer(closePkt);
                    }
                }
                catch
                {
                }
            });
            return true;
        }

        /// <summary>
        /// Decides what a teleport arrival means from the current phase: a finished return starts
        /// the routine, leaving town ends a reverse return, and a gate arrival continues toward the
        /// spot.
        /// </summary>
        public void OnEnteredTownAfterTeleport()
        {
            bool inTown = _bot.Db.IsSafeTownRegion(_bot.State.RegionId);
            if (Phase == TownLoopPhase.ReturningToTown && inTown)
            {
                BeginTownRoutine();
                return;
            }
            if (Phase == TownLoopPhase.ReverseReturnToSpot && !inTown)
            {
                _townServiceCompletedInTown = false;
                Phase = TownLoopPhase.Idle;
                StatusLabel = "Slotta · PvE Aktif";
                _bot.AddLog("green", "★ Reverse Return tamamlandı — PvE kasılma devam ediyor!");
                return;
            }
            if (_resumeSpotWalkAfterTeleport
                && (Phase == TownLoopPhase.UseTeleportGate || Phase == TownLoopPhase.WalkToTeleportGate))
            {
                _resumeSpotWalkAfterTeleport = false;
                _pendingTeleportTargetId = 0;
                bool servicesDoneBeforeGate = _townServicesDoneBeforeGate;
                _townServicesDoneBeforeGate = false;
                // The bind option is cleared as soon as it is used, so it applies to one arrival
                // only. The bind is scheduled only when no area is set or the current town is the
                // area's town.
                if (inTown && _bot.Config.GetBool("BindRecallAtDestTown", false))
                {
                    TownCatalog? areaTown = _bot.Config.AreaConfigured
                        ? TownCatalog.DetectContinentTown(_bot.Config.AreaCenterX, _bot.Config.AreaCenterY)
                        : null;
                    TownCatalog currentTown = TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
                    if (areaTown == null || currentTown.Name == areaTown.Name)
                    {
                        _bot.Config.SetBool("BindRecallAtDestTown", false);
                        _pendingRecallTownBind = true;
                        _recallSubStep = 0;
                        _recallWaitUntil = DateTime.Now.AddSeconds(4);
                        LastRecallBindSucceeded = false;
                    }
                }
                // Runs the town routine at the destination only if services were not already done
                // before the gate and something is still needed.
                if (inTown && !servicesDoneBeforeGate && !_townServiceCompletedInTown && NeedsAnyTownService())
                {
                    BeginTownRoutine();
                    return;
                }
                StartWalkToSpotOnly();
                return;
            }
            // Handles a town arrival while idle with the bot running. It starts the routine when a
            // service is needed, and otherwise marks the visit complete.
            if (inTown && _bot.BotRunning && !_bot.State.IsJobOrFortressLocked && !_bot.State.IsDead && Phase == TownLoopPhase.Idle)
            {
                _townServiceCompletedInTown = false;
                if (_bot.Config.GetBool("AutoConfigBeforeTown", false))
                    _bot.AutoFillFromLearnedSkills();
                if (_bot.Config.GetBool("Town_TurnInQuests", false))
                    _bot.AddLog("info", "Şehir görevi teslim kontrolü aktif.");
                if (NeedsAnyTownService())
                {
                    _bot.AddLog("gold", "Şehre ışınlanıldı → Alışveriş, tamir ve depo döngüsü başlatılıyor.");
                    BeginTownRoutine();
                    return;
                }
                _townServiceCompletedInTown = true;
            }
        }

        /// <summary>
        /// Resets every per-phase counter, flag, timeout and the anti-stuck tracking. Sub-steps
        /// restart at 0, and the shop stall timer starts from the moment of entry. The walk path
        /// and walk index are left as they are.
        /// </summary>
        private void EnterPhase(TownLoopPhase next, string label)
        {
            Phase = next;
            StatusLabel = label;
            _phaseStarted = DateTime.Now;
            _lastStepSent = DateTime.MinValue;
            _subStep = 0;
            _subStepRetries = 0;
            _repairSlotCursor = 0;
            _closeRetries = 0;
            _npcPath = null;
            _npcPathIdx = 0;
            _npcStuckCount = 0;
            _npcReroutes = 0;
            _returnInterruptedAt = DateTime.MinValue;
            _returnImmediateRetry = false;
            _shopPendingOp = 0;
            _shopPendingAt = DateTime.MinValue;
            _shopTalkSentAt = DateTime.MinValue;
            _shopTalkRetries = 0;
            _shopDialogFailed = false;
            _shopBagFull = false;
            _shopNoGold = false;
            _shopLastErr = 0;
            _shopLastProgressAt = DateTime.Now;
            _shopCustomIdx = 0;
            _shopLastCustomRef = 0;
            _shopDoneCustomIds.Clear();
            _whSkipInvSlots.Clear();
            _whSkipPetSlots.Clear();
            _whPendingOp = 0;
            _whPendingSrc = 255;
            _whPendingDst = 255;
            _whPendingAt = DateTime.MinValue;
            _whLastProgressAt = DateTime.MinValue;
            _whDepositedCount = 0;
            _whMergedCount = 0;
            _whTotalOps = 0;
            _whStorageFull = false;
            _whNoGold = false;
            _whPendingMerge = null;
            _whGoldDepositSent = false;
            _whOpenSent = false;
            _teleportErrorCode = 0;
            _bot.AntiStuck.ResetWalkTracking();
        }

        /// <summary>
        /// Does nothing when idle. It aborts on job or fortress lock or on death, paces itself by
        /// _lastStepSent, may spend the tick on a speed buff, and then runs the current phase's
        /// handler once.
        /// </summary>
        public void Tick()
        {
            if (Phase == TownLoopPhase.Idle)
                return;
            if (_bot.State.IsJobOrFortressLocked)
            {
                Abort("Job / Jangan Kale koruması devrede");
                return;
            }
            if (_bot.State.IsDead)
            {
                Abort("Karakter öldü");
                return;
            }

            DateTime now = DateTime.Now;
            // The fast 180 ms pace applies once a shop dialog is being opened (sub-step 2 or
            // later) or once storage deposits are running (sub-step 3 or later). Everything else
            // runs at 650 ms.
            bool fastTick = (Phase == TownLoopPhase.DepositValuables && _subStep >= 3)
                || ((Phase == TownLoopPhase.BuyPotions || Phase == TownLoopPhase.RepairAndSellAndArrows
                     || Phase == TownLoopPhase.BuyReturnScrolls || Phase == TownLoopPhase.BuyStableSupplies)
                    && _subStep >= 2);
            int tickMs = fastTick ? 180 : 650;
            if ((now - _lastStepSent).TotalMilliseconds < tickMs)
                return;

            // The speed buff is tried only when no NPC is in use, the character is not mounted, 8
            // s have passed, and the phase is not a scroll or gate teleport. A successful cast
            // uses up this tick.
            if (!IsInNpcInteraction && !_bot.Horse.IsMounted
                && (now - _lastTownSpeedBuff).TotalSeconds >= 8
                && Phase != TownLoopPhase.ReturningToTown
                && Phase != TownLoopPhase.ReverseReturnToSpot
                && Phase != TownLoopPhase.UseTeleportGate
                && _bot.TryCastSpeedBuffIfMissing(now))
            {
                _lastTownSpeedBuff = now;
                _lastStepSent = now;
                return;
            }

            switch (Phase)
            {
                case TownLoopPhase.ReturningToTown:
                    {
                        // Arrival is detected by the town region, so the same branch also catches
                        // a cast that completed before Tick saw it.
                        if (_bot.Db.IsSafeTownRegion(_bot.State.RegionId))
                        {
                            BeginTownRoutine();
                            return;
                        }
                        // Retries in three cases: an immediate reject after 1.4 s; an interruption
                        // at least 2 s old once the phase is 3.2 s old; or 38 s with no arrival.
                        // For example, an interruption at 1.0 s leads to a recast at about 3.2 s.
                        bool immediateRetry = _returnImmediateRetry && (now - _phaseStarted).TotalSeconds >= 1.4;
                        bool interrupted = _returnInterruptedAt != DateTime.MinValue
                            && (now - _returnInterruptedAt).TotalSeconds >= 2
                            && (now - _phaseStarted).TotalSeconds >= 3.2;
                        if (!immediateRetry && !interrupted && !((now - _phaseStarted).TotalSeconds > 38))
                            break;
                        _bot.AddLog("warn", interrupted
                            ? "Return Scroll saldırı ile bozuldu — yeniden kullanılıyor."
                            : immediateRetry
                                ? "Return Scroll animasyon çakışması — yeniden kullanılıyor."
                                : "Return Scroll süresi doldu — tekrar deneniyor.");
                        InventoryItem? scroll = _bot.FindInventoryItem(ItemKind.ReturnScroll);
                        if (scroll != null)
                        {
                            _bot.SendUseInventoryItem(scroll);
                            // The phase start is reset so the 38 s timeout and the interruption
                            // delays count from the new cast.
                            _phaseStarted = now;
                            _returnInterruptedAt = DateTime.MinValue;
                            _returnImmediateRetry = false;
                            return;
                        }
                        Abort("Return Scroll yok");
                        return;
                    }
                case TownLoopPhase.WalkToPotionNpc:
                    // Every walk phase follows the same pattern: skip to the next NPC if nothing
                    // is needed, otherwise walk to within 10.5 m and then enter that NPC's shop
                    // phase.
                    if (!NeedsPotionShopping())
                    {
                        EnterPhase(TownLoopPhase.WalkToBlacksmith, _town.Name + " · Demirci / Tamir kontrolü");
                        return;
                    }
                    if (WalkToNpc(_town.PotionNpc, 10.5f))
                    {
                        EnterPhase(TownLoopPhase.BuyPotions, _town.Name + " · Pot & Pill alınıyor");
                        return;
                    }
                    break;
                case TownLoopPhase.BuyPotions:
                    RunPotionShopping(now);
                    return;
                case TownLoopPhase.WalkToBlacksmith:
                    if (!NeedsBlacksmithShopping())
                    {
                        EnterPhase(TownLoopPhase.WalkToGrocery, _town.Name + " · Return / Hız İksiri kontrolü");
                        return;
                    }
                    if (WalkToNpc(_town.BlacksmithNpc, 10.5f))
                    {
                        EnterPhase(TownLoopPhase.RepairAndSellAndArrows, _town.Name + " · Tamir, satış & ok");
                        return;
                    }
                    break;
                case TownLoopPhase.RepairAndSellAndArrows:
                    RunBlacksmithRoutine(now);
                    return;
                case TownLoopPhase.WalkToGrocery:
                    if (!NeedsGroceryShopping())
                    {
                        EnterPhase(TownLoopPhase.WalkToStable, _town.Name + " · Ahır / Pet kontrolü");
                        return;
                    }
                    if (WalkToNpc(_town.GroceryNpc, 10.5f))
                    {
                        EnterPhase(TownLoopPhase.BuyReturnScrolls, _town.Name + " · Return / Hız İksiri alınıyor");
                        return;
                    }
                    break;
                case TownLoopPhase.BuyReturnScrolls:
                    RunGroceryShopping(now);
                    return;
                case TownLoopPhase.WalkToStable:
                    if (!NeedsStableShopping())
                    {
                        EnterPhase(TownLoopPhase.WalkToWarehouse, _town.Name + " · Depocuya yürünüyor");
                        return;
                    }
                    if (WalkToNpc(_town.StableNpc, 10.5f))
                    {
                        EnterPhase(TownLoopPhase.BuyStableSupplies, _town.Name + " · At & Pet potları alınıyor");
                        return;
                    }
                    break;
                case TownLoopPhase.BuyStableSupplies:
                    RunStableRoutine(now);
                    return;
                case TownLoopPhase.WalkToWarehouse:
                    // No deposits needed means the visit ends here, without walking to the
                    // warehouse.
                    if (!HasItemsToDeposit() && !NeedGoldDeposit())
                    {
                        FinishTownOrWalkBack();
                        return;
                    }
                    if (WalkToNpc(_town.WarehouseNpc, 10.5f))
                    {
                        EnterPhase(TownLoopPhase.DepositValuables, _town.Name + " · Değerli eşya & Altın depolanıyor");
                        return;
                    }
                    break;
                case TownLoopPhase.DepositValuables:
                    RunWarehouseRoutine(now);
                    return;
                case TownLoopPhase.WalkToTeleportGate:
                    // With no gate in the current town, it goes straight back to choosing a route.
                    if (_town == null || _town.TeleportGate == null)
                    {
                        StartWalkToSpotOnly();
                        return;
                    }
                    if (WalkToNpc(_town.TeleportGate, 11f))
                    {
                        EnterPhase(TownLoopPhase.UseTeleportGate, _town.Name + " · Işınlayıcı kullanılıyor");
                        return;
                    }
                    break;
                case TownLoopPhase.UseTeleportGate:
                    RunTeleportGateRoutine(now);
                    return;
                case TownLoopPhase.ReverseReturnToSpot:
                    RunReverseReturnRoutine(now);
                    return;
                case TownLoopPhase.WalkingToSpot:
                    RunWalkToSpot(now);
                    // Uses break instead of return; nothing follows the switch, so the effect is
                    // the same.
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Waits up to 6 s for the gate to appear, selects it, then sends the request with target
        /// type 2 and the destination id. Landing is handled by OnEnteredTownAfterTeleport. A
        /// rejection switches to walking the route, and 16 s with no teleport goes back through
        /// StartWalkToSpotOnly.
        /// </summary>
        private void RunTeleportGateRoutine(DateTime now)
        {
            uint gateUid = FindNearbyNpcUid(_town.TeleportGate!);
            if (gateUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 6)
                {
                    _resumeSpotWalkAfterTeleport = false;
                    Abort("Işınlayıcı kapı görünmedi");
                }
                return;
            }
            if (_subStep == 0)
            {
                SendSelectNpc(gateUid);
                _subStep = 1;
                _lastStepSent = now;
                return;
            }
            if (_subStep == 1)
            {
                TouchBotNpcSession(10);
                _teleportErrorCode = 0;
                var pkt = new SilkroadPacket(0x705A, encrypted: false);
                pkt.WriteUInt(gateUid);
                pkt.WriteByte(2); // Teleport Target Type
                pkt.WriteUInt(_pendingTeleportTargetId); // Teleport Gate Destination ID
                _bot.Proxy.SendToAgentServer(pkt);
                _bot.AddLog("gold", $"★ Işınlanma isteği gönderildi (Gate #{_pendingTeleportTargetId})...");
                _subStep = 2;
                _lastStepSent = now;
                return;
            }
            // Codes 0 and 1 are not treated as a rejection, so only other codes end the wait
            // early.
            bool rejected = _teleportErrorCode != 0 && _teleportErrorCode != 1;
            if (rejected || (now - _phaseStarted).TotalSeconds > 16)
            {
                _resumeSpotWalkAfterTeleport = false;
                if (rejected)
                {
                    PrepareSpotRoute();
                    if (_walkPath.Count > 0)
                        EnterPhase(TownLoopPhase.WalkingToSpot, $"Slota yürünüyor (1/{_walkPath.Count})");
                    else
                        Abort($"Işınlayıcı kapı reddetti (0x{_teleportErrorCode:X4})");
                }
                else
                {
                    StartWalkToSpotOnly();
                }
            }
        }

        /// <summary>
        /// Uses the scroll in two packets, with trailing byte 2 and then byte 3 after 4 s. Leaving
        /// the town region counts as success. If still in town 12 s after the first use, it walks
        /// the route instead.
        /// </summary>
        private void RunReverseReturnRoutine(DateTime now)
        {
            if (!_bot.Db.IsSafeTownRegion(_bot.State.RegionId))
            {
                Phase = TownLoopPhase.Idle;
                StatusLabel = "Slotta · PvE Aktif";
                _bot.AddLog("green", "★ Reverse Return tamamlandı — PvE kasılma devam ediyor!");
                return;
            }

            if (_subStep == 0)
            {
                // Waits while the pet inventory sort is busy, so the scroll use does not overlap
                // it.
                if (now < _bot.PickPet.LastSortBusyUntil) return;
                var scroll = _bot.FindInventoryItem(ItemKind.ReverseReturnScroll);
                if (scroll is null) { StartWalkToSpotOnly(); return; }
                var pkt = new SilkroadPacket(0x704C, encrypted: true);
                pkt.WriteByte(scroll.Slot);
                pkt.WriteUShort(scroll.Meta!.UseTypeCode);
                pkt.WriteByte(2);
                _bot.Proxy.SendToAgentServer(pkt);
                // Resets the phase start so the 4 s and 12 s waits count from the first use
                // packet.
                _phaseStarted = now;
                _subStep = 1;
                _lastStepSent = now;
                return;
            }

            if (_subStep == 1)
            {
                if ((now - _phaseStarted).TotalSeconds >= 4)
                {
                    var scroll = _bot.FindInventoryItem(ItemKind.ReverseReturnScroll);
                    if (scroll != null)
                    {
                        var pkt = new SilkroadPacket(0x704C, encrypted: true);
                        pkt.WriteByte(scroll.Slot);
                        pkt.WriteUShort(scroll.Meta!.UseTypeCode);
                        pkt.WriteByte(3);
                        _bot.Proxy.SendToAgentServer(pkt);
                    }
                    _subStep = 2;
                    _lastStepSent = now;
                }
                return;
            }

            if ((now - _phaseStarted).TotalSeconds > 12)
            {
                _bot.AddLog("warn", "Reverse Return yanıt vermedi — NavMesh A* yürüyüşüne geçiliyor.");
                PrepareSpotRoute();
                if (_walkPath.Count > 0)
                    EnterPhase(TownLoopPhase.WalkingToSpot, $"Slota yürünüyor (1/{_walkPath.Count})");
                else
                    Abort("Rota yok");
            }
        }

        /// <summary>
        /// Prefers the live position of a tracked NPC with the same ref id, and falls back to the
        /// catalog coordinates when none is tracked.
        /// </summary>
        private void GetLiveOrSpecNpcPoint(TownNpcSpec spec, out float nx, out float ny)
        {
            nx = spec.WorldX; ny = spec.WorldY;
            lock (_bot.StateLock)
            {
                TrackedNpc? live = _bot.State.Npcs.Values.FirstOrDefault(n => n.RefObjId == spec.RefObjId);
                if (live != null)
                {
                    nx = live.WorldX;
                    ny = live.WorldY;
                }
            }
        }

        /// <summary>
        /// Returns true on arrival or when it gives up. Inner waypoints are accepted within 3.6 m
        /// when the next one is in line of sight, otherwise 2.3 m; the last uses arriveMeters. Two
        /// stuck recoveries rebuild the path, up to 4 times. The walk gives up 75 s after the last
        /// waypoint, or 20 s after the path runs out. A mounted character first gets off: the
        /// dismount is asked again (at most every 1.5 s) while it stays mounted, for at most the
        /// walk's 75 s.
        /// </summary>
        private bool WalkToNpc(TownNpcSpec spec, float arriveMeters)
        {
            if (_bot.Horse.IsMounted && (DateTime.Now - _phaseStarted).TotalSeconds <= 75)
            {
                _bot.Horse.EnsureDismounted(false);
                return false;
            }
            GetLiveOrSpecNpcPoint(spec, out float nx, out float ny);
            if (Dist(_bot.State.WorldX, _bot.State.WorldY, nx, ny) <= arriveMeters) return true;

            DateTime now = DateTime.Now;
            if (_npcPath == null)
            {
                _npcPath = BuildSafeTownNpcPath(spec);
                _npcPathIdx = 0;
            }

            if (_npcPathIdx < _npcPath.Count)
            {
                float[] wp = _npcPath[_npcPathIdx];
                bool isLast = _npcPathIdx == _npcPath.Count - 1;
                float tol;
                if (isLast)
                    tol = arriveMeters;
                else
                {
                    float[] nextWp = _npcPath[_npcPathIdx + 1];
                    bool los = _bot.NavMesh != null && _bot.NavMesh.IsReady
                        && _bot.NavMesh.HasWorldLineOfSight(_bot.State.WorldX, _bot.State.WorldY, nextWp[0], nextWp[1], false);
                    tol = los ? 3.6f : 2.3f;
                }
                // AntiStuck does not report recoveries per call, so a rise in this counter across
                // the WalkToward call is the only sign of being stuck.
                int recoveries = _bot.AntiStuck.StuckRecoveries;
                if (WalkToward(wp[0], wp[1], tol))
                {
                    _npcPathIdx++;
                    _npcStuckCount = 0;
                    // Reset so the 75 s timeout restarts at each waypoint reached.
                    _phaseStarted = now;
                    _bot.AntiStuck.ResetWalkTracking();
                }
                else if (_bot.AntiStuck.StuckRecoveries > recoveries)
                {
                    _npcStuckCount++;
                    if (_npcStuckCount >= 2 && _npcReroutes < 4)
                    {
                        _npcReroutes++;
                        _npcStuckCount = 0;
                        _npcPath = BuildSafeTownNpcPath(spec);
                        _npcPathIdx = 0;
                        _bot.AntiStuck.ResetWalkTracking();
                        _bot.AddLog("gold", $"Şehir içi NPC rotası yeniden hesaplandı ({spec.Code}).");
                    }
                }

                if (_npcPathIdx >= _npcPath.Count)
                {
                    // An extra 2.5 m is allowed at the path's end, since the final waypoint can be
                    // short of the NPC.
                    if (Dist(_bot.State.WorldX, _bot.State.WorldY, nx, ny) <= arriveMeters + 2.5)
                        return true;
                    if (_npcReroutes < 4)
                    {
                        _npcReroutes++;
                        _npcPath = BuildSafeTownNpcPath(spec);
                        _npcPathIdx = 0;
                        _bot.AntiStuck.ResetWalkTracking();
                        return false;
                    }
                    WalkToward(nx, ny, arriveMeters);
                    // After all reroutes are used it walks straight at the NPC. It reports arrival
                    // when within the extended range, or after 20 s without reaching a waypoint.
                    return Dist(_bot.State.WorldX, _bot.State.WorldY, nx, ny) <= arriveMeters + 2.5
                        || (now - _phaseStarted).TotalSeconds > 20;
                }

                if ((now - _phaseStarted).TotalSeconds > 75)
                {
                    _bot.AddLog("warn", $"NPC yürüyüş zaman aşımı ({spec.Code}) — sonraki adıma geçiliyor.");
                    return true;
                }
                return false;
            }
            // Reached only when the index is past the path already, which counts as arrived.
            return true;
        }

        /// <summary>
        /// Chooses the path source in this order: a NavMesh approach path when the NPC is more than
        /// 12 m away; fixed corridor points in Jangan beyond 18 m; otherwise a single waypoint at
        /// the NPC.
        /// </summary>
        private List<float[]> BuildSafeTownNpcPath(TownNpcSpec spec)
        {
            List<float[]> wps = new List<float[]>();
            float startX = _bot.State.WorldX, startY = _bot.State.WorldY;
            GetLiveOrSpecNpcPoint(spec, out float targetX, out float targetY);

            // 1. Smart A* pathfinding over physically walkable areas
            if (_bot.NavMesh != null && _bot.NavMesh.EnsureReady(1500) && Dist(startX, startY, targetX, targetY) > 12)
            {
                NavPathResult smart = _bot.NavMesh.FindApproachPath(startX, startY, targetX, targetY, 24f, false);
                if (smart.Success && smart.Waypoints.Count > 0)
                {
                    for (int w = 0; w < smart.Waypoints.Count; w++)
                        wps.Add(new float[] { smart.Waypoints[w].WorldX, smart.Waypoints[w].WorldY });
                    return wps;
                }
            }

            // 2. Hardcoded waypoint fallback
            if (_town != null && _town.Name == "Jangan" && Dist(startX, startY, targetX, targetY) > 18)
            {
                // Above y 1090, the first point is a corridor exit picked by the starting x band:
                // east of 6470 uses 6488, west of 6400 uses 6380, and the middle uses 6442.
                if (startY > 1090)
                {
                    float exitX = startX > 6470 ? 6488f : (startX < 6400 ? 6380f : 6442f);
                    wps.Add(new float[] { exitX, 1082f });
                }

                // Specific NPC ref ids get fixed waypoint pairs. Any other NPC gets its own
                // position as the one extra point.
                if (spec.RefObjId == 2005)
                {
                    wps.Add(new float[] { 6488f, 1082f });
                    wps.Add(new float[] { 6488f, 1098f });
                }
                else if (spec.RefObjId == 2003)
                {
                    if (startX > 6450f) wps.Add(new float[] { 6433f, 1082f });
                    wps.Add(new float[] { 6380f, 1082f });
                    wps.Add(new float[] { 6374f, 1098f });
                }
                else if (spec.RefObjId == 2008)
                {
                    wps.Add(new float[] { 6488f, 1082f });
                    wps.Add(new float[] { 6498f, 1072f });
                }
                else if (spec.RefObjId == 2013)
                {
                    wps.Add(new float[] { 6433f, 1082f });
                    wps.Add(new float[] { 6434f, 1063f });
                }
                else if (spec.RefObjId == 2009)
                {
                    wps.Add(new float[] { 6380f, 1082f });
                    wps.Add(new float[] { 6374f, 1012f });
                }
                else
                {
                    wps.Add(new float[] { targetX, targetY });
                }
                return wps;
            }

            wps.Add(new float[] { targetX, targetY });
            return wps;
        }

        /// <summary>
        /// Returns true only when the character is already within arriveMeters at the call;
        /// otherwise it may send one walk step. Steps are capped at 14 m in town and 20 m
        /// elsewhere. For example, a target 50 m away in town gives a fraction of 0.28 and a point
        /// 14 m along the line.
        /// </summary>
        private bool WalkToward(float targetX, float targetY, float arriveMeters)
        {
            double dist = Dist(_bot.State.WorldX, _bot.State.WorldY, targetX, targetY);
            if (dist <= arriveMeters) return true;
            DateTime now = DateTime.Now;
            if (_bot.AntiStuck.IsSidestepping(now)) return false;
            // A stuck check that triggers pushes back the next Tick step. AntiStuck handles the
            // recovery itself.
            if (_bot.AntiStuck.CheckWalkStuck(targetX, targetY, now)) { _lastStepSent = now; return false; }
            float moveX = targetX, moveY = targetY;
            const double navStep = 14;
            const double fieldNavStep = 20;
            double stepCap = _bot.Db.IsSafeTownRegion(_bot.State.RegionId) ? navStep : fieldNavStep;
            if (dist > stepCap + 2)
            {
                double frac = stepCap / dist;
                moveX = (float)(_bot.State.WorldX + (targetX - _bot.State.WorldX) * frac);
                moveY = (float)(_bot.State.WorldY + (targetY - _bot.State.WorldY) * frac);
            }
            // Resends the walk only when not already heading to within 3 m of the point, or after
            // 2.6 s. This avoids flooding the server with moves while keeping a stalled move
            // alive.
            if (!_bot.IsMovingToward(moveX, moveY, 3.0) || (now - _lastStepSent).TotalSeconds >= 2.6)
            {
                _bot.SendWalkTo(moveX, moveY);
                _lastStepSent = now;
            }
            return false;
        }

        /// <summary>
        /// Matches by ref id first. Other NPCs fall back to the nearest tracked NPC within 14 m of
        /// the spec point, but a spec whose code contains GATE never falls back, so a nearby
        /// merchant is never mistaken for the gate.
        /// </summary>
        private uint FindNearbyNpcUid(TownNpcSpec spec)
        {
            lock (_bot.StateLock)
            {
                TrackedNpc? byRef = _bot.State.Npcs.Values
                    .FirstOrDefault(n => n.RefObjId == spec.RefObjId);
                if (byRef != null)
                    return byRef.UniqueId;

                if (!string.IsNullOrEmpty(spec.Code) &&
                    spec.Code.IndexOf("GATE", StringComparison.OrdinalIgnoreCase) >= 0)
                    return 0;

                IOrderedEnumerable<TrackedNpc> ordered = _bot.State.Npcs.Values
                    .OrderBy(n => Dist(n.WorldX, n.WorldY, spec.WorldX, spec.WorldY));
                return ordered
                    .Where(n => Dist(n.WorldX, n.WorldY, spec.WorldX, spec.WorldY) <= 14)
                    .Select(n => n.UniqueId)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Opens the dialog over ticks: select at sub-step 0, talk at 1, wait at 2. Returns true
        /// only when the dialog is open, and then moves to sub-step 3. The talk is resent once
        /// after 1.6 s; at 3.6 s _shopDialogFailed is set so the caller gives up.
        /// </summary>
        private bool StepOpenNpcDialog(uint npcUid, byte talkKind, DateTime now)
        {
            if (_subStep == 0)
            {
                _activeNpcUid = npcUid;
                _npcDialogOpen = false;
                _shopDialogFailed = false;
                if (_shopPendingOp != 0) _shopPendingOp = 0;
                _shopTalkRetries = 0;
                SendSelectNpc(npcUid);
                _subStep = 1;
                _subStepRetries = 0;
                _shopLastProgressAt = now;
                _lastStepSent = now;
                return false;
            }
            if (_subStep == 1)
            {
                SendTalkNpc(npcUid, talkKind);
                _shopTalkSentAt = now;
                _shopTalkRetries = 1;
                _subStep = 2;
                _shopLastProgressAt = now;
                _lastStepSent = now;
                return false;
            }
            if (_subStep == 2)
            {
                if (_npcDialogOpen)
                {
                    _subStep = 3;
                    _subStepRetries = 0;
                    _shopLastProgressAt = now;
                    return true;
                }
                if (_shopDialogFailed)
                    return false;
                double elapsed = (now - _shopTalkSentAt).TotalSeconds;
                if (elapsed >= 1.6 && _shopTalkRetries < 2)
                {
                    SendTalkNpc(npcUid, talkKind);
                    _shopTalkRetries++;
                    _lastStepSent = now;
                    return false;
                }
                if (elapsed >= 3.6)
                {
                    _shopDialogFailed = true;
                    _bot.AddLog("warn", "NPC diyaloğu zamanında açılmadı — sonraki adıma geçiliyor.");
                }
                return false;
            }
            // Sub-step 3 and beyond mean the dialog is already open.
            return true;
        }

        /// <summary>
        /// Reports waiting for up to 2.4 s after a shop packet. After that the pending op is
        /// dropped and counted as a retry, so a missing reply costs one attempt rather than
        /// blocking the phase.
        /// </summary>
        private bool IsWaitingShopAck(DateTime now)
        {
            if (_shopPendingOp == 0) return false;
            if ((now - _shopPendingAt).TotalSeconds < 2.4)
                return true;
            _shopPendingOp = 0;
            _subStepRetries++;
            return false;
        }

        /// <summary>
        /// Sends one custom buy per call and returns false when nothing is left. The quantity is
        /// capped by stack size: 50 by default, otherwise the item's MaxStack up to 250 (500 for
        /// rondos). For example, target 120, owned 30 and stack 50 gives a buy of 50, and the entry
        /// stays open for the next call.
        /// </summary>
        private bool TryRunCustomBuyStep(string npcKind, uint npcUid, DateTime now)
        {
            if (_shopBagFull || _shopNoGold || _shopCustomIdx >= 24) return false;
            // An error after the last custom buy marks that item done, so one failing entry cannot
            // use up the 24 attempts.
            if (_shopLastErr != 0 && _shopLastCustomRef != 0)
            {
                _shopDoneCustomIds.Add(_shopLastCustomRef);
                _shopLastCustomRef = 0;
                _shopLastErr = 0;
            }

            CustomTownBuyEntry? entry = FindNextCustomBuyForNpc(npcKind);
            if (entry is null) return false;
            TownCatalog t = _town ?? TownCatalog.Jangan;
            if (!t.ResolveTownItemTabSlot(entry.RefObjId, out byte tabIdx, out byte slotIdx))
            {
                tabIdx = entry.TabIndex;
                slotIdx = entry.SlotIndex;
            }
            int owned = _bot.CountInventoryItemsByRefObjId(entry.RefObjId);
            int need = Math.Max(0, entry.TargetQuantity - owned);
            if (need <= 0)
            {
                _shopDoneCustomIds.Add(entry.RefObjId);
                return false;
            }
            int maxStack = 50;
            if (_bot.Db.Items.TryGetValue(entry.RefObjId, out ItemEntry? itemEntry) && itemEntry is not null && itemEntry.MaxStack > 0)
                maxStack = Math.Min(
                    (entry.RefObjId == RondoRefId || entry.RefObjId == VoidRondoRefId) ? 500 : 250,
                    itemEntry.MaxStack);
            ushort qty = (ushort)Math.Max(1, Math.Min(maxStack, need));
            _shopLastErr = 0;
            _shopLastCustomRef = entry.RefObjId;
            SendShopBuy(npcUid, tabIdx, slotIdx, qty, entry.RefObjId);
            _shopCustomIdx++;
            // Marked done only when this packet should cover all of the need. Larger needs are
            // counted again from the inventory on the next call.
            if (need <= maxStack)
                _shopDoneCustomIds.Add(entry.RefObjId);
            _lastStepSent = now;
            return true;
        }

        /// <summary>
        /// Potion phase: if the NPC is missing for 5 s it skips to the blacksmith. It gives up
        /// after 45 s, 15 s without progress, or a dialog failure. It opens the dialog with talk
        /// kind 1, then tops up HP, MP, pills and custom potion buys, and closes.
        /// </summary>
        private void RunPotionShopping(DateTime now)
        {
            uint npcUid = FindNearbyNpcUid(_town.PotionNpc);
            if (npcUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 5)
                {
                    _bot.AddLog("warn", "İksirci NPC görünmedi — Demirci adımına geçiliyor.");
                    EnterPhase(TownLoopPhase.WalkToBlacksmith, $"{_town.Name} · Demirciye yürünüyor");
                }
                return;
            }
            if ((now - _phaseStarted).TotalSeconds > 45
                || (now - _shopLastProgressAt).TotalSeconds > 15
                || _shopDialogFailed)
            {
                SendCloseNpc();
                _activeNpcUid = 0;
                EnterPhase(TownLoopPhase.WalkToBlacksmith, $"{_town.Name} · Demirciye yürünüyor");
                return;
            }

            if (!StepOpenNpcDialog(npcUid, 1, now))
                return;
            if (IsWaitingShopAck(now))
                return;

            // The tier is chosen by the town from level and config, and the same tier indexes the
            // town's slot arrays and the ref-id helpers.
            byte tier = _town.PickTierIndex(_bot.State.Level, _bot.Config.TownPotTier);

            // Sub 3: HP Potions
            if (_subStep == 3)
            {
                int hpNeed = (!_shopBagFull && !_shopNoGold)
                    ? Math.Max(0, _bot.Config.TownBuyHpTarget - _bot.CountInventoryItems(ItemKind.HpPot))
                    : 0;
                // Each packet buys at most 50. The need is counted again each tick from the
                // inventory, and 16 packets cap the loop.
                if (hpNeed > 0 && _subStepRetries < 16)
                {
                    ushort qty = (ushort)Math.Min(50, hpNeed);
                    SendShopBuy(npcUid, _town.HpPotTab, _town.HpPotSlots[tier], qty, GetEffectiveHpPotRefId(_town, tier));
                    _subStepRetries++;
                    _lastStepSent = now;
                    return;
                }
                _subStep = 4;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 4: MP Potions
            if (_subStep == 4)
            {
                int mpNeed = (!_shopBagFull && !_shopNoGold)
                    ? Math.Max(0, _bot.Config.TownBuyMpTarget - _bot.CountInventoryItems(ItemKind.MpPot))
                    : 0;
                if (mpNeed > 0 && _subStepRetries < 16)
                {
                    ushort qty = (ushort)Math.Min(50, mpNeed);
                    SendShopBuy(npcUid, _town.MpPotTab, _town.MpPotSlots[tier], qty, GetEffectiveMpPotRefId(_town, tier));
                    _subStepRetries++;
                    _lastStepSent = now;
                    return;
                }
                _subStep = 5;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 5: Universal Pills
            if (_subStep == 5)
            {
                int pillNeed = (!_shopBagFull && !_shopNoGold)
                    ? Math.Max(0, _bot.Config.TownBuyPillTarget - _bot.CountInventoryItems(ItemKind.UniversalPill))
                    : 0;
                if (pillNeed > 0 && _subStepRetries < 12)
                {
                    ushort qty = (ushort)Math.Min(50, pillNeed);
                    SendShopBuy(npcUid, _town.PillTab, _town.PillSlots[tier], qty, GetEffectivePillRefId(_town, tier));
                    _subStepRetries++;
                    _lastStepSent = now;
                    return;
                }
                _subStep = 6;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 6: Custom Potion Buys
            if (_subStep == 6)
            {
                if (TryRunCustomBuyStep("Potion", npcUid, now))
                    return;
                _subStep = 7;
                _lastStepSent = now;
                return;
            }

            // Sub 7: Close Potion NPC
            if (_subStep == 7)
            {
                if (!TryCloseNpcAndWait(now)) return;
                _bot.AddLog("green", "Pot ve Universal Pill stokları yenilendi.");

                // After the one allowed revisit, the blacksmith is skipped because it was just
                // visited.
                if (_revisitedPotionAfterSell)
                {
                    EnterPhase(TownLoopPhase.WalkToGrocery, $"{_town.Name} · Return Scroll kontrolü");
                    return;
                }
                EnterPhase(TownLoopPhase.WalkToBlacksmith, $"{_town.Name} · Demirciye yürünüyor");
                return;
            }
        }

        /// <summary>
        /// Blacksmith phase with a 90 s budget and a 16 s stall limit. It repairs, then sells bag
        /// and pet trash, then buys arrows and custom blacksmith items, then closes. It may send
        /// the loop back to the potion NPC once, when selling freed room after a bag-full failure
        /// there.
        /// </summary>
        private void RunBlacksmithRoutine(DateTime now)
        {
            uint npcUid = FindNearbyNpcUid(_town.BlacksmithNpc);
            if (npcUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 5)
                    EnterPhase(TownLoopPhase.WalkToGrocery, $"{_town.Name} · Aksesuarcıya yürünüyor");
                return;
            }
            if ((now - _phaseStarted).TotalSeconds > 90
                || (now - _shopLastProgressAt).TotalSeconds > 16
                || _shopDialogFailed)
            {
                SendCloseNpc();
                _activeNpcUid = 0;
                EnterPhase(TownLoopPhase.WalkToGrocery, $"{_town.Name} · Return Scroll kontrolü");
                return;
            }

            if (!StepOpenNpcDialog(npcUid, 1, now))
                return;
            if (IsWaitingShopAck(now))
                return;

            // Sub 3: Repair gear
            if (_subStep == 3)
            {
                if (!_shopNoGold && _bot.Config.GetBool("Town_RepairAndSell", true))
                {
                    bool repairOnly = _bot.Config.GetBool("Misc_RepairEquippedOnly", true);
                    if (repairOnly)
                    {
                        byte targetSlot = 255;
                        lock (_bot.StateLock)
                        {
                            // Scans equipment slots 0 to 12 from the cursor for items with Type2 1
                            // and neither of the two listed Type3 values that are below max
                            // durability. The cursor moves past each hit, so every slot is
                            // repaired once.
                            for (int s = _repairSlotCursor; s <= 12; s++)
                            {
                                byte b = (byte)s;
                                if (_bot.State.Inventory.TryGetValue(b, out InventoryItem? it) && it != null && it.Meta != null)
                                {
                                    if (it.Meta.Type2 == 1 && it.Meta.Type3 != 5 && it.Meta.Type3 != 7 && it.Meta.MaxDurability > 0 && it.Durability < it.Meta.MaxDurability)
                                    {
                                        targetSlot = b;
                                        _repairSlotCursor = s + 1;
                                        break;
                                    }
                                }
                            }
                        }
                        // Up to 13 repair packets, one per slot. Each one waits for the repair ack
                        // through the 254 marker.
                        if (targetSlot != 255 && _subStepRetries < 13)
                        {
                            TouchBotNpcSession(12);
                            var pkt = new SilkroadPacket(0x703E, encrypted: false);
                            pkt.WriteUInt(npcUid);
                            pkt.WriteByte(1);
                            pkt.WriteByte(targetSlot);
                            _bot.Proxy.SendToAgentServer(pkt);
                            _shopPendingOp = 254; // Tamir ACK bekleniyor
                            _shopPendingAt = now;
                            _shopLastProgressAt = now;
                            _lastShopOpSent = now;
                            _subStepRetries++;
                            _lastStepSent = now;
                            if (_subStepRetries == 1) _bot.AddLog("green", "Demircide giyili ekipmanlar tamir ediliyor (0x703E)...");
                            return;
                        }
                    }
                    else
                    {
                        // Repair-all mode sends one packet with kind 2 and then moves on once its
                        // ack or timeout clears the marker.
                        if (_subStepRetries == 0)
                        {
                            TouchBotNpcSession(12);
                            var pkt = new SilkroadPacket(0x703E, encrypted: false);
                            pkt.WriteUInt(npcUid);
                            pkt.WriteByte(2);
                            _bot.Proxy.SendToAgentServer(pkt);
                            _shopPendingOp = 254;
                            _shopPendingAt = now;
                            _shopLastProgressAt = now;
                            _lastShopOpSent = now;
                            _subStepRetries = 1;
                            _lastStepSent = now;
                            _bot.AddLog("green", "Demircide tüm ekipmanlar tamir edildi (0x703E).");
                            return;
                        }
                    }
                }
                _subStep = 4;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 4: Sell Trash
            if (_subStep == 4)
            {
                if (_bot.Config.GetBool("Town_RepairAndSell", true))
                {
                    var invTrash = FindTrashToSell();
                    // Inventory trash goes first, up to 120 sends. Pet trash shares the same
                    // counter up to 170, so at most 50 pet sells follow a full inventory run.
                    if (invTrash != null && _subStepRetries < 120)
                    {
                        SendShopSell(npcUid, invTrash.Slot, Math.Max((ushort)1, invTrash.Quantity));
                        _soldTrashCount++;
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                    else
                    {
                        var petTrash = _bot.PickPet.FindTrashInPet();
                        if (petTrash != null && _subStepRetries < 170)
                        {
                            _bot.PickPet.SendSellFromPet(npcUid, petTrash.Slot, Math.Max((ushort)1, petTrash.Quantity));
                            _soldTrashCount++;
                            // Pet sells wait on op 20. A result with op 0 or 20 clears it.
                            _shopPendingOp = 20;
                            _shopPendingAt = now;
                            _shopLastProgressAt = now;
                            _lastShopOpSent = now;
                            _subStepRetries++;
                            _lastStepSent = now;
                            return;
                        }
                    }
                }
                _subStep = 5;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 5: Arrows
            if (_subStep == 5)
            {
                if (!_shopBagFull && !_shopNoGold)
                {
                    if (_bot.Config.ReturnLowArrow || _bot.Config.PresetId == "pacheon")
                    {
                        int arrowNeed = Math.Max(0, _bot.Config.TownBuyArrowTarget - _bot.CountInventoryItems(ItemKind.Arrow));
                        if (arrowNeed > 0 && _subStepRetries < 12)
                        {
                            ushort qty = (ushort)Math.Min(250, arrowNeed);
                            SendShopBuy(npcUid, _town.ArrowTab, _town.ArrowSlot, qty, ArrowRefId);
                            _subStepRetries++;
                            _lastStepSent = now;
                            return;
                        }
                    }
                }
                _subStep = 6;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 6: Custom Blacksmith Buys
            if (_subStep == 6)
            {
                if (TryRunCustomBuyStep("Blacksmith", npcUid, now))
                    return;
                _subStep = 7;
                _lastStepSent = now;
                return;
            }

            // Sub 7: Close Blacksmith NPC
            if (_subStep == 7)
            {
                if (!TryCloseNpcAndWait(now)) return;

                // Goes back to the potion NPC only once: when the potion buy hit bag full,
                // something was sold, and potions are still below their trigger.
                if (!_revisitedPotionAfterSell && _townHitBagFullAtPotion && _soldTrashCount > 0 && NeedsPotionShopping())
                {
                    _revisitedPotionAfterSell = true;
                    _townHitBagFullAtPotion = false;
                    _bot.AddLog("info", "Çöp eşya satışı sonrası yer açıldı — İksirci yeniden kontrol ediliyor.");
                    EnterPhase(TownLoopPhase.WalkToPotionNpc, $"{_town.Name} · İksirciye yeniden yürünüyor");
                    return;
                }
                EnterPhase(TownLoopPhase.WalkToGrocery, $"{_town.Name} · Return Scroll kontrolü");
            }
        }

        /// <summary>
        /// For example, return target 5 gives a trigger of 3, and speed drug target 2 gives 1. With
        /// auto dismantle on, fewer than 15 of the selected rondo type triggers a visit, and the
        /// purchase then tops up to 30.
        /// </summary>
        private bool NeedsGroceryShopping()
        {
            if (_bot.Config.TownBuyReturnTarget > 0 && _bot.CountInventoryItems(ItemKind.ReturnScroll) < BuyTriggerThreshold(_bot.Config.TownBuyReturnTarget, minGap: 2, floor: 2))
                return true;
            if (_bot.Config.TownBuySpeedDrugTarget > 0 && _bot.CountInventoryItems(ItemKind.SpeedDrug) < BuyTriggerThreshold(_bot.Config.TownBuySpeedDrugTarget, minGap: 2, floor: 1))
                return true;
            if (_bot.Config.AutoDismantleInTown)
            {
                uint refId = ShouldBuyVoidRondo() ? VoidRondoRefId : RondoRefId;
                int rondoCount = _bot.CountInventoryItemsByRefObjId(refId);
                if (rondoCount < 15) return true;
            }
            if (HasPendingCustomBuyForNpc("Grocery")) return true;
            return false;
        }

        /// <summary>
        /// Horse scrolls trigger below half the target (at least 1). Pet HP targets up to 10
        /// trigger below half; larger ones below a third, at least 10 (target 60 gives 20). HGP
        /// uses the same rule with 5. Fewer than 2 revive items trigger a visit and the purchase
        /// tops up to 5.
        /// </summary>
        private bool NeedsStableShopping()
        {
            if (_bot.Config.TownBuyHorseTarget > 0 && _bot.Config.AutoHorseOnRoute && _bot.CountInventoryItems(ItemKind.HorseScroll) < Math.Max(1, _bot.Config.TownBuyHorseTarget / 2))
                return true;
            if (_bot.Config.TownBuyPetHpTarget > 0 && _bot.Config.AutoPetFeed)
            {
                int petHpTarget = _bot.Config.TownBuyPetHpTarget <= 10 ? Math.Max(1, _bot.Config.TownBuyPetHpTarget / 2) : Math.Max(10, _bot.Config.TownBuyPetHpTarget / 3);
                if (_bot.CountInventoryItems(ItemKind.PetHp) < petHpTarget) return true;
            }
            if (_bot.Config.TownBuyPetHgpTarget > 0 && _bot.Config.AutoPetFeed)
            {
                int petHgpTarget = _bot.Config.TownBuyPetHgpTarget <= 5 ? Math.Max(1, _bot.Config.TownBuyPetHgpTarget / 2) : Math.Max(5, _bot.Config.TownBuyPetHgpTarget / 3);
                if (_bot.CountInventoryItems(ItemKind.PetHgp) < petHgpTarget) return true;
            }
            if (_bot.Config.AutoAttackPetEnabled && _bot.CountInventoryItems(ItemKind.PetRevive) < 2)
                return true;
            if (HasPendingCustomBuyForNpc("Stable")) return true;
            return false;
        }

        /// <summary>
        /// Grocery phase with the usual 5 s missing-NPC, 45 s and 15 s limits. It buys return
        /// scrolls, speed drugs, rondos and custom grocery items, then closes and moves to the
        /// stable.
        /// </summary>
        private void RunGroceryShopping(DateTime now)
        {
            uint npcUid = FindNearbyNpcUid(_town.GroceryNpc);
            if (npcUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 5)
                    EnterPhase(TownLoopPhase.WalkToStable, $"{_town.Name} · Ahır kontrolü");
                return;
            }
            if ((now - _phaseStarted).TotalSeconds > 45
                || (now - _shopLastProgressAt).TotalSeconds > 15
                || _shopDialogFailed)
            {
                SendCloseNpc();
                _activeNpcUid = 0;
                EnterPhase(TownLoopPhase.WalkToStable, $"{_town.Name} · Ahır kontrolü");
                return;
            }

            if (!StepOpenNpcDialog(npcUid, 1, now))
                return;
            if (IsWaitingShopAck(now))
                return;

            // Sub 3: Return Scrolls
            if (_subStep == 3)
            {
                int needReturn = (!_shopBagFull && !_shopNoGold)
                    ? Math.Max(0, _bot.Config.TownBuyReturnTarget - _bot.CountInventoryItems(ItemKind.ReturnScroll))
                    : 0;
                if (needReturn > 0 && _subStepRetries < 6)
                {
                    SendShopBuy(npcUid, _town.ReturnScrollTab, _town.ReturnScrollSlot, (ushort)Math.Min(50, needReturn), ReturnScrollRefId);
                    if (_subStepRetries == 0) _bot.AddLog("green", "Return Scroll stoğu tamamlandı.");
                    _subStepRetries++;
                    _lastStepSent = now;
                    return;
                }
                _subStep = 4;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 4: Speed Drugs
            if (_subStep == 4)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.TownBuySpeedDrugTarget > 0)
                {
                    int needSpeed = Math.Max(0, _bot.Config.TownBuySpeedDrugTarget - _bot.CountInventoryItems(ItemKind.SpeedDrug));
                    if (needSpeed > 0 && _subStepRetries < 6)
                    {
                        // Speed drugs are bought at most 10 per packet, unlike the 50 used for
                        // scrolls.
                        SendShopBuy(npcUid, _town.SpeedDrugTab, _town.SpeedDrugSlot, (ushort)Math.Min(10, needSpeed), SpeedDrugRefId);
                        if (_subStepRetries == 0) _bot.AddLog("green", "Hız İksiri (Speed Drug) stoğu tamamlandı.");
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 5;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 5: Craftsmanship Scrolls (Rondos)
            if (_subStep == 5)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.AutoDismantleInTown)
                {
                    bool useVoid = ShouldBuyVoidRondo();
                    uint refId = useVoid ? VoidRondoRefId : RondoRefId;
                    // Void rondo uses the slot before the rondo slot, matching the fallback
                    // mapping. Slot 0 leaves the rondo slot itself.
                    byte slotIdx = useVoid && _town.RondoSlot > 0 ? (byte)(_town.RondoSlot - 1) : _town.RondoSlot;
                    int rondoNeed = Math.Max(0, 30 - _bot.CountInventoryItemsByRefObjId(refId));
                    if (rondoNeed > 0 && _subStepRetries < 4)
                    {
                        SendShopBuy(npcUid, _town.RondoTab, slotIdx, (ushort)Math.Min(500, rondoNeed), refId);
                        if (_subStepRetries == 0) _bot.AddLog("green", (useVoid ? "Void Rondo" : "Destroyer Rondo") + " stoğu tamamlandı.");
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 6;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 6: Custom Grocery Buys
            if (_subStep == 6)
            {
                if (TryRunCustomBuyStep("Grocery", npcUid, now))
                    return;
                _subStep = 7;
                _lastStepSent = now;
                return;
            }

            // Sub 7: Close Grocery NPC
            if (_subStep == 7)
            {
                if (!TryCloseNpcAndWait(now)) return;
                EnterPhase(TownLoopPhase.WalkToStable, $"{_town.Name} · Ahır / Pet kontrolü");
                return;
            }
        }

        /// <summary>
        /// Stable phase with the same limits as grocery. It buys horse scrolls, pet HP, HGP, revive
        /// items and custom stable items, then goes to the warehouse.
        /// </summary>
        private void RunStableRoutine(DateTime now)
        {
            uint npcUid = FindNearbyNpcUid(_town.StableNpc);
            if (npcUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 5)
                    EnterPhase(TownLoopPhase.WalkToWarehouse, $"{_town.Name} · Depocuya yürünüyor");
                return;
            }
            if ((now - _phaseStarted).TotalSeconds > 45
                || (now - _shopLastProgressAt).TotalSeconds > 15
                || _shopDialogFailed)
            {
                SendCloseNpc();
                _activeNpcUid = 0;
                EnterPhase(TownLoopPhase.WalkToWarehouse, $"{_town.Name} · Depocuya yürünüyor");
                return;
            }

            if (!StepOpenNpcDialog(npcUid, 1, now))
                return;
            if (IsWaitingShopAck(now))
                return;

            // Sub 3: Horse Scrolls
            if (_subStep == 3)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.AutoHorseOnRoute && _bot.Config.TownBuyHorseTarget > 0)
                {
                    int horseNeed = Math.Max(0, _bot.Config.TownBuyHorseTarget - _bot.CountInventoryItems(ItemKind.HorseScroll));
                    if (horseNeed > 0 && _subStepRetries < 4)
                    {
                        // The horse tier is clamped separately against the slot array and the id
                        // array, so a town with fewer slots still indexes both arrays inside their
                        // bounds.
                        int tier = _town.GetHorseTier(_bot.State.Level);
                        byte slotIdx = _town.HorseSlots[Math.Min(_town.HorseSlots.Length - 1, tier)];
                        uint refId = HorseRefIds[Math.Min(HorseRefIds.Length - 1, tier)];
                        SendShopBuy(npcUid, _town.HorseTab, slotIdx, (ushort)Math.Min(50, horseNeed), refId);
                        if (_subStepRetries == 0) _bot.AddLog("green", "Binek (At) parşömeni stoğu yenilendi.");
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 4;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 4: Pet HP Potions
            if (_subStep == 4)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.AutoPetFeed && _bot.Config.TownBuyPetHpTarget > 0)
                {
                    int hpNeed = Math.Max(0, _bot.Config.TownBuyPetHpTarget - _bot.CountInventoryItems(ItemKind.PetHp));
                    if (hpNeed > 0 && _subStepRetries < 12)
                    {
                        SendShopBuy(npcUid, _town.PetSupplyTab, _town.PetHpSlot, (ushort)Math.Min(50, hpNeed), PetHpRefId);
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 5;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 5: Pet HGP Pies
            if (_subStep == 5)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.AutoPetFeed && _bot.Config.TownBuyPetHgpTarget > 0)
                {
                    int hgpNeed = Math.Max(0, _bot.Config.TownBuyPetHgpTarget - _bot.CountInventoryItems(ItemKind.PetHgp));
                    if (hgpNeed > 0 && _subStepRetries < 8)
                    {
                        SendShopBuy(npcUid, _town.PetSupplyTab, _town.PetHgpSlot, (ushort)Math.Min(50, hgpNeed), PetHgpRefId);
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 6;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 6: Pet Revive Scrolls
            if (_subStep == 6)
            {
                if (!_shopBagFull && !_shopNoGold && _bot.Config.AutoAttackPetEnabled)
                {
                    int reviveNeed = Math.Max(0, 5 - _bot.CountInventoryItems(ItemKind.PetRevive));
                    if (reviveNeed > 0 && _subStepRetries < 4)
                    {
                        SendShopBuy(npcUid, _town.PetSupplyTab, _town.PetReviveSlot, (ushort)Math.Min(50, reviveNeed), PetReviveRefId);
                        _subStepRetries++;
                        _lastStepSent = now;
                        return;
                    }
                }
                _subStep = 7;
                _subStepRetries = 0;
                _lastStepSent = now;
                return;
            }

            // Sub 7: Custom Stable Buys
            if (_subStep == 7)
            {
                if (TryRunCustomBuyStep("Stable", npcUid, now))
                    return;
                _subStep = 8;
                _lastStepSent = now;
                return;
            }

            // Sub 8: Close Stable NPC
            if (_subStep == 8)
            {
                if (!TryCloseNpcAndWait(now)) return;
                _bot.AddLog("green", "Ahır (At & Pet) stokları tamamlandı.");
                EnterPhase(TownLoopPhase.WalkToWarehouse, $"{_town.Name} · Depocuya yürünüyor");
                return;
            }
        }

        /// <summary>
        /// Marks the visit complete, then optionally sorts the inventory and starts dismantling
        /// when a target and a rondo are present. A pending stop-after-return stops the bot here
        /// and is cleared. With neither an area nor a recorded route, it stays idle in town.
        /// </summary>
        private void FinishTownOrWalkBack()
        {
            _townServiceCompletedInTown = true;
            if (_bot.Config.GetBool("Town_SortInventory", true))
                _bot.SortInventoriesNow();
            if (_bot.Config.AutoDismantleInTown && _bot.Alchemy.FindNextDismantleTarget() != null && _bot.Alchemy.FindRondoSlot(false) != 255)
                _bot.Alchemy.StartAutoDismantle();
            if (_bot.Config.StopAfterTownReturn)
            {
                _bot.Config.StopAfterTownReturn = false;
                _bot.BotRunning = false;
                Abort("Şehirde güvenli durdurma tamamlandı");
                _bot.EmitDesktopAlert("Şehirde Durduruldu", "Alışveriş ve depolama bitti — bot şehirde güvenle durduruldu.", false);
                return;
            }
            if (!_bot.Config.AreaConfigured && _bot.Config.RecordedRoute.Count < 2)
            {
                Phase = TownLoopPhase.Idle;
                StatusLabel = "Şehir döngüsü tamamlandı";
                _bot.AddLog("green", "Şehir döngüsü tamamlandı — kasılma alanı ayarlı olmadığı için şehirde bekleniyor.");
                return;
            }
            StartWalkToSpotOnly();
        }

        /// <summary>
        /// The 10,000 margin keeps small surpluses from triggering a warehouse trip. For example,
        /// keep 1,000,000 with 1,005,000 gold gives false.
        /// </summary>
        public bool NeedGoldDeposit()
        {
            return _bot.Config.StoreGoldEnabled && _bot.State.Gold > _bot.Config.KeepGoldAmount + 10_000UL;
        }

        /// <summary>
        /// Storage op 12 with an 8-byte amount. OnStorageOpAck and the deposit step match on the
        /// same op value.
        /// </summary>
        public static SilkroadPacket BuildGoldDepositPacket(ulong amount)
        {
            var p = new SilkroadPacket(0x7034, encrypted: false);
            p.WriteByte(12);
            p.WriteULong(amount);
            return p;
        }

        private void RunWarehouseRoutine(DateTime now)
        {
            // Warehouse phase: if the NPC is missing for 5 s the visit finishes. Limits are 180 s
            // in total and 20 s without deposit progress.
            uint npcUid = FindNearbyNpcUid(_town.WarehouseNpc);
            if (npcUid == 0)
            {
                if ((now - _phaseStarted).TotalSeconds > 5)
                    FinishTownOrWalkBack();
                return;
            }

            if ((now - _phaseStarted).TotalSeconds > 180
                || (_whLastProgressAt != DateTime.MinValue
                    && (now - _whLastProgressAt).TotalSeconds > 20)
                || _shopDialogFailed)
            {
                _bot.AddLog("warn", $"Depo zaman aşımı — {_whDepositedCount} eşya depolandı, NPC kapatılıyor.");
                SendCloseNpc();
                _activeNpcUid = 0;
                _whPendingOp = 0;
                _whPendingMerge = null;
                FinishTownOrWalkBack();
                return;
            }

            // 1. Dialog Bağlantısı
            if (_subStep == 0)
            {
                // Runs only on the phase's first tick, since StepOpenNpcDialog moves past sub-step
                // 0 on the same call.
                _storageLoaded = false;
                _whSkipInvSlots.Clear();
                _whSkipPetSlots.Clear();
                _whPendingOp = 0;
                _whPendingSrc = 255;
                _whPendingDst = 255;
                _whPendingMerge = null;
                _whDepositedCount = 0;
                _whMergedCount = 0;
                _whTotalOps = 0;
                _whStorageFull = false;
                _whNoGold = false;
                _whGoldDepositSent = false;
                _whOpenSent = false;
                _whLastProgressAt = now;
            }

            // Talk kind 3 is used for the warehouse, while merchants use 1.
            if (!StepOpenNpcDialog(npcUid, 3, now))
                return;

            // 2. Depo paketi isteği — diyalog açıldığında yalnız BİR KEZ
            if (_subStep == 3 && !_whOpenSent)
            {
                _whOpenSent = true;
                _whLastProgressAt = now;
                // A list synced on an earlier visit is reused, so no storage open request is sent
                // again.
                if (_storageLoadedOnce)
                {
                    _storageLoaded = true; // önceki şehir ziyaretinde senkronize edildi
                }
                else
                {
                    TouchBotNpcSession(15);
                    var pkt = new SilkroadPacket(0x703C, encrypted: false);
                    pkt.WriteUInt(npcUid);
                    pkt.WriteByte(0);
                    _bot.Proxy.SendToAgentServer(pkt);
                    _lastStepSent = now;
                    return;
                }
            }

            // 3. Depo içeriği listesi gelene kadar bekle
            if (_subStep == 3)
            {
                if (!_storageLoaded)
                {
                    // Waits for the list 6 s on first use and 3.2 s when a cache exists, then goes
                    // on with whatever slots are known.
                    double budget = _storageLoadedOnce ? 3.2 : 6.0;
                    if ((now - _phaseStarted).TotalSeconds < budget)
                        return;
                    if (!_storageLoadedOnce)
                        _bot.AddLog("warn",
                            "Depo listesi zaman aşımına uğradı — mevcut slot önbelleği ile devam ediliyor.");
                }

                // Önceki op için ACK timeout
                if (_whPendingOp != 0)
                {
                    // A pending move gets 2.4 s. On timeout its source slot is skipped so the same
                    // item is not sent again.
                    if ((now - _whPendingAt).TotalSeconds < 2.4)
                        return;
                    if (_whPendingOp == 2 && _whPendingSrc != 255) _whSkipInvSlots.Add(_whPendingSrc);
                    else if (_whPendingOp == 26 && _whPendingSrc != 255) _whSkipPetSlots.Add(_whPendingSrc);
                    _whPendingOp = 0;
                    _whPendingSrc = 255;
                    _whPendingDst = 255;
                    _whPendingMerge = null;
                }

                // 4-5. Staged taşıma + birleştirme
                if (_whTotalOps < 260)
                {
                    // ÖNCE: Depo içi birleştirme
                    if (_whPendingMerge != null)
                    {
                        Tuple<byte, byte, ushort> queuedMerge = _whPendingMerge;
                        _whPendingMerge = null;
                        TouchBotNpcSession(15);
                        var mergePkt = new SilkroadPacket(0x7034, encrypted: false);
                        mergePkt.WriteByte(1);
                        mergePkt.WriteByte(queuedMerge.Item1);
                        mergePkt.WriteByte(queuedMerge.Item2);
                        mergePkt.WriteUShort(queuedMerge.Item3);
                        mergePkt.WriteUInt(npcUid);
                        _bot.Proxy.SendToAgentServer(mergePkt);
                        _lastShopOpSent = now;
                        _whPendingOp = 1;
                        _whPendingSrc = queuedMerge.Item1;
                        _whPendingDst = queuedMerge.Item2;
                        _whPendingAt = now;
                        _whTotalOps++;
                        _lastStepSent = now;
                        return;
                    }

                    // SONRA: Oyuncu Çantası → Depo
                    if (_bot.Config.GetBool("Town_DepositStorage", true) && !_whStorageFull && !_whNoGold)
                    {
                        InventoryItem? item = FindValuableToDeposit(_whSkipInvSlots);
                        if (item != null)
                        {
                            byte freeSlot = FindFreeStorageSlot();
                            // When no slot is free, one merge is tried to free a slot before
                            // storage is declared full.
                            if (freeSlot == 255)
                            {
                                // Depo dolu — birleşebilir depo yığını var mı?
                                Tuple<byte, byte, ushort>? merge = FindStorageInternalMerge();
                                if (merge != null)
                                {
                                    // _whPendingMerge olarak sıraya ekle
                                    _whPendingMerge = merge;
                                    _lastStepSent = now;
                                    return;
                                }
                                _whStorageFull = true;
                                _bot.AddLog("warn", $"⚠ Depo tamamen dolu ({StorageItems.Count}/{StorageCapacity}) — kalan eşyalar çantada bırakıldı.");
                            }
                            else
                            {
                                TouchBotNpcSession(15);
                                var pkt = new SilkroadPacket(0x7034, encrypted: false);
                                pkt.WriteByte(2);
                                pkt.WriteByte(item.Slot);
                                pkt.WriteByte(freeSlot);
                                pkt.WriteUInt(npcUid);
                                _bot.Proxy.SendToAgentServer(pkt);
                                _lastShopOpSent = now;
                                _whPendingOp = 2;
                                _whPendingSrc = item.Slot;
                                _whPendingDst = freeSlot;
                                _whPendingAt = now;
                                _whTotalOps++;
                                _lastStepSent = now;
                                return;
                            }
                        }

                        if (!_whStorageFull && !_whNoGold)
                        {
                            // Pet valuables are first moved into the bag (op 26). A later pass
                            // deposits them from the bag like any other item.
                            InventoryItem? petItem = _bot.PickPet.FindValuableInPet(_whSkipPetSlots);
                            if (petItem != null)
                            {
                                TouchBotNpcSession(15);
                                if (_bot.PickPet.SendMovePetToPlayer(petItem.Slot))
                                {
                                    _lastShopOpSent = now;
                                    _whPendingOp = 26;
                                    _whPendingSrc = petItem.Slot;
                                    _whPendingDst = 255;
                                    _whPendingAt = now;
                                    _whTotalOps++;
                                    _lastStepSent = now;
                                    return;
                                }
                                else
                                {
                                    _bot.AddLog("warn", "⚠ Oyuncu çantasında boş slot yok — Pet eşyaları depoya çekilemedi.");
                                }
                            }
                        }
                    }
                }

                if (_whDepositedCount > 0)
                    _bot.AddLog("gold", $"✓ Depoya {_whDepositedCount} eşya yerleştirildi{(_whMergedCount > 0 ? $" · {_whMergedCount} yığın birleştirildi" : "")} (Depo: {StorageItems.Count}/{StorageCapacity}).");

                // Runs once no more moves are possible or the 260-op cap is reached.
                _subStep = 4;
                _lastStepSent = now;
                return;
            }

            // 6. Altın Depositi
            if (_subStep == 4)
            {
                // Gives the gold deposit 2.6 s for its ack before the step goes on.
                if (_whPendingOp == 12 && (now - _whPendingAt).TotalSeconds < 2.6)
                    return; // bekliyoruz

                if (_whPendingOp == 12) _whPendingOp = 0;

                if (!_whGoldDepositSent && NeedGoldDeposit())
                {
                    TouchBotNpcSession(12);
                    // Deposits everything above the keep amount, so exactly KeepGoldAmount stays
                    // in the bag.
                    ulong amt = _bot.State.Gold - _bot.Config.KeepGoldAmount;
                    _whGoldDepositSent = true;
                    _whPendingOp = 12;
                    _whPendingAt = now;
                    _whLastProgressAt = now;
                    _bot.Proxy.SendToAgentServer(BuildGoldDepositPacket(amt));
                    _lastShopOpSent = now;
                    _bot.AddLog("gold", $"Depoya fazla altın yatırıldı: {amt:N0} Gold (Çantada kalan: {_bot.Config.KeepGoldAmount:N0})");
                    _lastStepSent = now;
                    return;
                }

                _subStep = 5;
                _lastStepSent = now;
                return;
            }

            // 7. NPC Close
            if (_subStep == 5)
            {
                if (!TryCloseNpcAndWait(now)) return;
                _bot.AddLog("gold", "Değerli eşyalar & altın depolama tamamlandı.");
                FinishTownOrWalkBack();
                return;
            }
        }

        /// <summary>
        /// Prefers a recorded route whose last point is within 95 m of the area centre (any
        /// recorded route when no area is set). Next is a NavMesh path to the area centre outside
        /// dungeon regions, and last the ready route for the selected route id.
        /// </summary>
        private void PrepareSpotRoute()
        {
            _navReroutes = 0;
            _walkStuckCount = 0;
            _lastNavReroute = DateTime.MinValue;
            // Only the NavMesh branch below shows a route preview; the others leave none standing.
            _bot.SetActiveAutoPath(null, null);

            float sx, sy, ax, ay;
            bool haveArea;
            List<Waypoint>? recordedCopy = null;
            string routeIdLocal;
            lock (_bot.StateLock)
            {
                sx = _bot.State.WorldX;
                sy = _bot.State.WorldY;
                ax = _bot.Config.AreaCenterX;
                ay = _bot.Config.AreaCenterY;
                haveArea = _bot.Config.AreaConfigured;
                routeIdLocal = _bot.Config.SelectedRouteId;
                if (_bot.Config.RecordedRoute.Count >= 2)
                    recordedCopy = new List<Waypoint>(_bot.Config.RecordedRoute);
            }

            // 1. Use any user-recorded route first
            if (recordedCopy != null && recordedCopy.Count >= 2)
            {
                Waypoint last = recordedCopy[recordedCopy.Count - 1];
                if (!haveArea || Dist(last.WorldX, last.WorldY, ax, ay) <= 95)
                {
                    _walkPath = recordedCopy;
                    // The recorded route may start anywhere, so walking begins at the point
                    // nearest the character.
                    SelectNearestStartIndex(sx, sy);
                    _bot.AddLog("gold", $"Kayıtlı özel rota kullanılıyor ({_walkPath.Count} nokta).");
                    return;
                }
            }

            // 2. NavMesh A* pathfinding directly toward the target grinding spot
            bool isDungeon = (_bot.State.RegionId & 0x8000) != 0;

            if (isDungeon)
            {
                _bot.AddLog("info", "Zindan içi bölge algılandı — hazır/kayıtlı rota kullanılıyor.");
            }
            else if (haveArea && _bot.NavMesh != null && _bot.NavMesh.EnsureReady(3000))
            {
                NavPathResult r = _bot.NavMesh.FindPath(sx, sy, ax, ay, true);
                if (r.Success && r.Waypoints.Count > 0)
                {
                    _walkPath = r.Waypoints;
                    _walkIdx = 0;

                    // Show path graphics
                    List<Waypoint> showPath = new List<Waypoint>(r.Waypoints.Count + 1);
                    // Only the displayed path includes the current position. _walkPath starts at
                    // the first NavMesh waypoint.
                    showPath.Add(NavMeshPathfinder.MakeWaypoint(sx, sy));
                    showPath.AddRange(r.Waypoints);
                    string label = $"NavMesh A* · {r.TotalDistanceMeters:0}m · {r.Waypoints.Count} nokta ({r.ElapsedMs}ms)";
                    _bot.SetActiveAutoPath(showPath, label);

                    _bot.AddLog("gold", "★ TorleTia NavMesh A* rota hesaplandı: " + label + " — engellerden kaçınarak slota yürünüyor!");
                    return;
                }
                else
                {
                    string curCont = TownCatalog.DetectContinentTown(sx, sy).Name;
                    string tarCont = TownCatalog.DetectContinentTown(ax, ay).Name;
                    if (curCont != tarCont)
                    {
                        _bot.AddLog("warn", $"NavMesh A*: Şu an {curCont} haritasındasınız, hedef alan {tarCont} bölgesinde (nehir/feribot sınırı). Return noktasını {tarCont} şehrinde kaydedin.");
                    }
                    else
                    {
                        _bot.AddLog("warn", "NavMesh A* rota hesaplanamadı (" + r.ErrorReason + ") — hazır rota yedeği deneniyor.");
                    }
                }
            }

            // 3. Fallback path
            _walkPath = ReadyChinaRoutes.GetWaypointsForRoute(routeIdLocal);
            SelectNearestStartIndex(sx, sy);
        }

        /// <summary>
        /// Starts at the nearest waypoint, and moves to the next one when already within 8 m, so
        /// the character does not turn back. For example, if the nearest point is 5 m away at index
        /// 3, walking starts at index 4.
        /// </summary>
        private void SelectNearestStartIndex(float sx, float sy)
        {
            _walkIdx = 0;
            double best = double.MaxValue;
            for (int i = 0; i < _walkPath.Count; i++)
            {
                double d = Dist(sx, sy, _walkPath[i].WorldX, _walkPath[i].WorldY);
                if (d < best)
                {
                    best = d;
                    _walkIdx = i;
                }
            }
            if (_walkIdx < _walkPath.Count - 1 && best < 8)
                _walkIdx++;
        }

        /// <summary>
        /// Does any pending recall bind at the gate first, then walks _walkPath waypoint by
        /// waypoint, mounting outside town. It reroutes through NavMesh when stuck or after 55 s on
        /// one waypoint, and switches to Idle at the last waypoint.
        /// </summary>
        private void RunWalkToSpot(DateTime now)
        {
            if (_pendingRecallTownBind)
            {
                TownCatalog? recallTown = TownCatalog.DetectTown(_bot.State.RegionId, _bot.State.WorldX, _bot.State.WorldY);
                uint recallNpcUid = recallTown?.TeleportGate != null ? FindNearbyNpcUid(recallTown.TeleportGate) : 0;
                // Without a visible gate the bind waits until _recallWaitUntil and is then given
                // up.
                if (recallNpcUid != 0 && _recallSubStep == 0)
                {
                    _activeNpcUid = recallNpcUid;
                    SendSelectNpc(recallNpcUid);
                    _recallSubStep = 1;
                    _lastStepSent = now;
                    return;
                }
                if (recallNpcUid != 0 && _recallSubStep == 1)
                {
                    TouchBotNpcSession(8);
                    var recallPkt = new SilkroadPacket(0x7059, encrypted: false);
                    recallPkt.WriteUInt(recallNpcUid);
                    _bot.Proxy.SendToAgentServer(recallPkt);
                    _recallSubStep = 2;
                    _recallWaitUntil = now.AddSeconds(1.8);
                    _lastStepSent = now;
                    return;
                }
                if (_recallSubStep < 2 && now < _recallWaitUntil)
                    return;
                // After the designate packet it waits up to 1.8 s for the ack, and goes on early
                // once the ack reports success.
                if (_recallSubStep == 2 && !LastRecallBindSucceeded && now < _recallWaitUntil)
                    return;
                _activeNpcUid = 0;
                _npcDialogOpen = false;
                _pendingRecallTownBind = false;
                _recallSubStep = 0;
                _phaseStarted = now;
                _bot.AntiStuck.ResetWalkTracking();
            }
            if (_walkIdx >= _walkPath.Count)
            {
                _bot.Horse.EnsureDismounted(false);
                Phase = TownLoopPhase.Idle;
                StatusLabel = "Slotta · PvE Aktif";
                _bot.AddLog("green", "Kasılma slotuna ulaşıldı — PvE kasılma devam ediyor!");
                return;
            }

            bool safeTownRoute = _bot.Db.IsSafeTownRegion(_bot.State.RegionId);
            // Mounts only outside town and when at least 3 waypoints remain. A mount attempt in
            // progress uses up the tick.
            if (!safeTownRoute && _walkPath.Count - _walkIdx >= 3
                    && _bot.Horse.EnsureMountedForTravel(now))
                return;

            Waypoint w = _walkPath[_walkIdx];
            StatusLabel = $"NavMesh A* · Slota yürünüyor ({_walkIdx + 1}/{_walkPath.Count}){(_bot.Horse.IsMounted ? " · Atlı" : "")}";
            float arriveTol;
            if (_walkIdx == _walkPath.Count - 1)
                arriveTol = 4.5f;
            else
            {
                Waypoint nxt = _walkPath[_walkIdx + 1];
                bool los = _bot.NavMesh != null && _bot.NavMesh.IsReady
                    && _bot.NavMesh.HasWorldLineOfSight(
                        _bot.State.WorldX, _bot.State.WorldY,
                        nxt.WorldX, nxt.WorldY, safeTownRoute);
                // Line of sight to the next waypoint allows a looser arrival: 3.4 m in town, 5.2 m
                // in the field, otherwise 2.4 m. The last waypoint uses 4.5 m.
                arriveTol = los ? (safeTownRoute ? 3.4f : 5.2f) : 2.4f;
            }
            int recoveries = _bot.AntiStuck.StuckRecoveries;
            bool reached = WalkToward(w.WorldX, w.WorldY, arriveTol);
            if (_bot.AntiStuck.StuckRecoveries > recoveries)
            {
                _walkStuckCount++;
                if (_walkStuckCount >= 2 && _navReroutes < 6)
                {
                    TimeSpan sinceLastReroute = now - _lastNavReroute;
                    // Stuck reroutes need 8 s since the last one, a configured area and a ready
                    // NavMesh. Without these, the walk goes on along the old path.
                    if (sinceLastReroute.TotalSeconds >= 8.0
                        && _bot.Config.AreaConfigured
                        && _bot.NavMesh is not null
                        && _bot.NavMesh.IsReady)
                    {
                        _navReroutes++;
                        _walkStuckCount = 0;
                        _lastNavReroute = now;
                        NavPathResult newPath = _bot.NavMesh.FindPath(
                            _bot.State.WorldX,
                            _bot.State.WorldY,
                            _bot.Config.AreaCenterX,
                            _bot.Config.AreaCenterY,
                            true);
                        if (newPath.Success && newPath.Waypoints.Count > 0)
                        {
                            _walkPath = newPath.Waypoints;
                            _walkIdx = 0;
                            _phaseStarted = now;
                            _bot.AddLog("gold", $"★ NavMesh A* anlık yeniden rota hesaplandı ({newPath.TotalDistanceMeters:0}m · {newPath.Waypoints.Count} nokta).");
                            return;
                        }
                    }
                }
            }
            if (reached)
            {
                _walkIdx++;
                _walkStuckCount = 0;
                _phaseStarted = now;
                _bot.AntiStuck.ResetWalkTracking();
                return;
            }
            // After 55 s on a non-final waypoint it reroutes from the current spot when possible,
            // and otherwise skips that waypoint.
            if ((now - _phaseStarted).TotalSeconds > 55 && _walkIdx < _walkPath.Count - 1)
            {
                _phaseStarted = now;
                if (_bot.Config.AreaConfigured && _bot.NavMesh is not null && _bot.NavMesh.IsReady && _navReroutes < 8)
                {
                    _navReroutes++;
                    NavPathResult newPath = _bot.NavMesh.FindPath(
                        _bot.State.WorldX, _bot.State.WorldY,
                        _bot.Config.AreaCenterX, _bot.Config.AreaCenterY,
                        true);
                    if (newPath.Success && newPath.Waypoints.Count > 0)
                    {
                        _walkPath = newPath.Waypoints;
                        _walkIdx = 0;
                        _bot.AddLog("warn", "Yol zaman aşımı — mevcut konumdan yeni NavMesh A* rota oluşturuldu.");
                        return;
                    }
                }
                _walkIdx++;
            }
        }

        /// <summary>
        /// Returns the first bag item (slot 13 or higher) that is not protected equipment and that
        /// should be sold: a rule says sell and neither store nor dismantle, or, without a rule,
        /// the item is of kind TrashEquip.
        /// </summary>
        private InventoryItem? FindTrashToSell()
        {
            lock (_bot.StateLock)
            {
                return _bot.State.Inventory.Values
                    .Where(i => i.Slot >= 13 && i.Meta != null)
                    .Where(i => !_bot.ItemFilter.IsProtectedEquipment(i))
                    .Where(i => !_bot.ItemFilter.TryGetRule(i.RefObjId, out var r) ? i.Meta!.Kind == ItemKind.TrashEquip : r.Sell && !r.Store && !r.Dismantle)
                    .FirstOrDefault();
            }
        }

        private bool HasItemsToDeposit()
        {
            if (!_bot.Config.GetBool("Town_DepositStorage", true))
                return false;
            // Pet items count too, since the deposit loop moves them into the bag before storing
            // them.
            return FindValuableToDeposit(null) != null || _bot.PickPet.FindValuableInPet(null) != null;
        }

        /// <summary>
        /// Takes the lowest bag slot first. JobSuit, Avatar and DevilSpirit items are stored only
        /// with an explicit Store rule. Other items are stored if protected, if their rule says
        /// Store, or, without a rule, if they are of kind SosSomSun.
        /// </summary>
        private InventoryItem? FindValuableToDeposit(HashSet<byte>? skipSlots = null)
        {
            lock (_bot.StateLock)
            {
                return _bot.State.Inventory.Values.OrderBy(i => i.Slot)
                    .Where(i => i.Slot >= 13 && i.Meta != null)
                    .Where(i => skipSlots == null || !skipSlots.Contains(i.Slot))
                    .Where(i =>
                    {
                        if (i.Meta!.Kind != ItemKind.JobSuit && i.Meta.Kind != ItemKind.Avatar && i.Meta.Kind != ItemKind.DevilSpirit)
                        {
                            if (_bot.ItemFilter.IsProtectedEquipment(i))
                                return true;
                            return _bot.ItemFilter.TryGetRule(i.RefObjId, out var r) ? r.Store : i.Meta.Kind == ItemKind.SosSomSun;
                        }
                        return _bot.ItemFilter.TryGetRule(i.RefObjId, out var rule) && rule.Store;
                    })
                    .FirstOrDefault();
            }
        }

        // Depo içi birleştirme: aynı refObjId'den birden fazla stack'i birleştir
        // Geri döner: (kaynak_depo_slotu, hedef_depo_slotu, aktarılacak_miktar) veya null
        private Tuple<byte, byte, ushort>? FindStorageInternalMerge()
        {
            // Considers only partial stacks. In the first group with two or more, it moves from
            // the highest slot into the lowest. For example, slot 4 holding 40 of 50 and slot 17
            // holding 25 gives (17, 4, 10).
            lock (_bot.StateLock)
            {
                var byRef = StorageItems.Values
                    .Where(i => i.Meta != null && i.Meta.MaxStack > 1 && i.Quantity > 0 && i.Quantity < i.Meta.MaxStack)
                    .GroupBy(i => i.RefObjId);

                foreach (var g in byRef)
                {
                    var entries = g.OrderBy(i => i.Slot).ToList();
                    if (entries.Count < 2) continue;
                    // Hedef: slot numarası küçük stack
                    // Kaynak: slot numarası büyük stack
                    var target = entries[0];
                    var source = entries[entries.Count - 1];
                    int room = target.Meta!.MaxStack - target.Quantity;
                    ushort amt = (ushort)Math.Min(source.Quantity, room);
                    if (amt > 0)
                        return Tuple.Create(source.Slot, target.Slot, amt);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the lowest slot below both the capacity and 240 that neither set marks as used.
        /// 255 means storage is full.
        /// </summary>
        private byte FindFreeStorageSlot()
        {
            lock (_bot.StateLock)
            {
                for (byte i = 0; i < StorageCapacity && i < 240; i++)
                {
                    if (StorageUsedSlots.Contains(i)) continue;
                    if (StorageItems.ContainsKey(i)) continue;
                    return i;
                }
                return 255;
            }
        }

        /// <summary>
        /// Each send refreshes the session window, so replies to this NPC traffic count as the
        /// bot's.
        /// </summary>
        private void SendSelectNpc(uint npcUid)
        {
            TouchBotNpcSession(12);
            var p = new SilkroadPacket(0x7045, encrypted: false);
            p.WriteUInt(npcUid);
            _bot.Proxy.SendToAgentServer(p);
        }

        private void SendTalkNpc(uint npcUid, byte kind)
        {
            TouchBotNpcSession(12);
            var p = new SilkroadPacket(0x7046, encrypted: false);
            p.WriteUInt(npcUid);
            p.WriteByte(kind);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>
        /// Does nothing without an active NPC. The shorter 6 s window covers only the close reply.
        /// </summary>
        private void SendCloseNpc()
        {
            if (_activeNpcUid == 0) return;
            TouchBotNpcSession(6);
            var p = new SilkroadPacket(0x704B, encrypted: false);
            p.WriteUInt(_activeNpcUid);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>
        /// Queues the expected ref id before sending. When more than 24 entries are queued, the
        /// oldest is dropped first, so the queue holds at most 25. The send also sets pending op 8
        /// and restarts the ack, progress and close timers.
        /// </summary>
        private void SendShopBuy(uint npcUid, byte tabIdx, byte slotIdx, ushort qty, uint expectedRefObjId = 0)
        {
            TouchBotNpcSession(12);
            lock (_pendingBuyQueue)
            {
                if (_pendingBuyQueue.Count > 24)
                    _pendingBuyQueue.Dequeue();
                _pendingBuyQueue.Enqueue(Tuple.Create(tabIdx, slotIdx, expectedRefObjId));
            }
            DateTime tNow = DateTime.Now;

            // Shop Buy (0x7034) payload: [BYTE 8][BYTE Tab][BYTE Slot][WORD Quantity][DWORD Npc]
            _shopPendingOp = 8;
            _shopPendingAt = _shopLastProgressAt = _lastShopOpSent = tNow;
            var p = new SilkroadPacket(0x7034, encrypted: false);
            p.WriteByte(8);
            p.WriteByte(tabIdx);
            p.WriteByte(slotIdx);
            p.WriteUShort(qty);
            p.WriteUInt(npcUid);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>
        /// Sets pending op 9 and the same timers as a buy. Nothing is queued, since sells return no
        /// item to resolve.
        /// </summary>
        private void SendShopSell(uint npcUid, byte invSlot, ushort qty)
        {
            TouchBotNpcSession(12);
            DateTime tNow = DateTime.Now;
            // Shop Sell (0x7034) payload: [BYTE 9][BYTE InvSlot][WORD Quantity][DWORD Npc]
            _shopPendingOp = 9;
            _shopPendingAt = _shopLastProgressAt = _lastShopOpSent = tNow;
            var p = new SilkroadPacket(0x7034, encrypted: false);
            p.WriteByte(9);
            p.WriteByte(invSlot);
            p.WriteUShort(qty);
            p.WriteUInt(npcUid);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>
        /// Straight-line distance on the world x/y plane in the same units as the coordinates.
        /// Height is not considered.
        /// </summary>
        private static double Dist(float x1, float y1, float x2, float y2)
        {
            double dx = x1 - x2;
            double dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
