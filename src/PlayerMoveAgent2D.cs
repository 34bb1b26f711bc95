/*
 * Moves the Rigidbody2D each tick, either horizontally toward a held pointer or along the move
 * axis. Speed accelerates up to a cap that shrinks as the pee gauge fills. The input callbacks
 * only record state, and TickAsync does the moving, so Init must run first; Init also subscribes
 * to the driver's flow requests, which lock or unlock movement. Position is kept in simulatedPos
 * rather than read back from the body, because a MovePosition shows up only after the next physics
 * step, which FixedUpdate marks by clearing movePending. Touch presses also forward an interaction
 * request to the three interactors.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

#nullable disable

[RequireComponent(typeof(Rigidbody2D))]
public sealed class PlayerMoveAgent2D : MonoBehaviour, IInitializable, ITickableAsync, IResettable
{
    /// <summary>
    /// When the play data level equals this value, GetEffectiveMaxSpeed skips the urge curve and
    /// returns maxSpeed unchanged.
    /// </summary>
    private const int HypnosisLevelIgnoreUrgeSpeedPenalty = 6;
    /// <summary>
    /// Speed and acceleration are per tick at this rate, and a frame's deltaTime times 30 gives how
    /// many reference ticks it covers; a 1/60 s frame counts as 0.5 ticks.
    /// </summary>
    private const float ReferenceTickRate = 30f;

    [Header("参照")]
    [SerializeField] private Camera mainCamera;
    /// <summary>
    /// Used only when the camera renders into a texture shown in UI, to remap screen points into
    /// that texture in ScreenToWorld2D.
    /// </summary>
    [SerializeField] private RectTransform gameViewRect;
    [SerializeField] private Canvas gameViewCanvas;

    [Header("移動パラメータ（1 Tick 基準）")]
    [SerializeField] private float maxSpeed = 6.0f;
    /// <summary>
    /// Added to currentSpeed per reference tick, so from rest it takes 24 ticks (0.8 s at 30 ticks
    /// per second) to reach the default cap of 6.0.
    /// </summary>
    [SerializeField] private float accelPerTick = 0.25f;
    /// <summary>
    /// In pointer mode the agent stops, instead of stepping, once the horizontal distance to the
    /// pointer target is within this.
    /// </summary>
    [SerializeField] private float stopDistance = 0.08f;
    /// <summary>
    /// Compared with the squared axis length, so 0.01 corresponds to an axis magnitude of 0.1.
    /// </summary>
    [SerializeField] private float axisDeadZone = 0.01f;
    [SerializeField] private PlayerBusyModel busy;
    [SerializeField] private PlayerDeliveryInteractor deliveryInteractor;
    [SerializeField] private PlayerWaterPickupInteractor waterPickupInteractor;
    [SerializeField] private PlayerToiletInteractor toiletInteractor;
    [Header("フロー（driver.FlowRequested でロック）")]
    [SerializeField] private GameDriver driver;

    [Header("尿意による速度カーブ")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [Tooltip("x=尿意(0..1), y=速度倍率(0..1)。デフォルトは後半で急に落ちる。")]
    [SerializeField] private AnimationCurve urgeToSpeedRate = new AnimationCurve(
        new Keyframe(0f, 1f, 0f, 0f),
        new Keyframe(0.7f, 0.95f, 0f, 0f),
        new Keyframe(0.88f, 0.65f, 0f, 0f),
        new Keyframe(1f, 0.35f, 0f, 0f));

    [Min(0f)]
    [Tooltip("速度倍率の下限（0だと尿意MAXで停止も可能）")]
    [SerializeField] private float speedRateFloor = 0.1f;
    [Header("アニメーション")]
    [SerializeField] private Animator animator;

    /// <summary>
    /// 1 when the last step had x &gt;= 0, otherwise 0; sent to the animator's Direction parameter
    /// and kept while idle so the facing persists.
    /// </summary>
    private int lastDirection = 1;

    /// <summary>
    /// Starts true so movement stays locked until the driver requests InGame.
    /// </summary>
    private bool lockedByFlow = true;
    private Rigidbody2D rb;
    private bool initialized;
    private Vector2 moveAxis;
    private bool isAxisMoving;
    private Vector2 pointerScreenPos;
    private bool isMouseHolding;

    /// <summary>
    /// Distance per reference tick, not per second.
    /// </summary>
    private float currentSpeed;
    /// <summary>
    /// The position the agent expects after its pending MovePosition; each step builds on this
    /// instead of on rb.position.
    /// </summary>
    private Vector2 simulatedPos;
    /// <summary>
    /// Set by MovePosition and cleared by the physics step that applies it; until then the body
    /// still reports its old position.
    /// </summary>
    private bool movePending;
    /// <summary>
    /// While true, OnMove, OnPoint and OnClick ignore all input.
    /// </summary>
    private bool isMoveLocked;
    private Vector3 initialPosition;

    public bool IsMoveLocked => isMoveLocked;

    public void LockMove() { SetMoveLocked(true, true); }
    public void UnlockMove() { SetMoveLocked(false, true); }

    /// <summary>
    /// Locking stops in both cases, and clearInput decides whether held pointer and axis state is
    /// also wiped; unlocking touches speed and input only when clearInput is true.
    /// </summary>
    public void SetMoveLocked(bool locked, bool clearInput)
    {
        isMoveLocked = locked;
        if (locked)
        {
            if (clearInput)
                ForceStopAndClearInput();
            else
                ForceStop();
            return;
        }

        if (clearInput)
            ForceStopAndClearInput();
    }

    public float IntendedSpeed => currentSpeed;

    /// <summary>
    /// Returns 0 when maxSpeed is not positive, avoiding a divide by zero.
    /// </summary>
    public float IntendedSpeed01 =>
        maxSpeed > 0f ? Mathf.Clamp01(currentSpeed / maxSpeed) : 0f;

    /// <summary>
    /// currentSpeed only grows in TickStep, so right after a press this stays false until the next
    /// tick.
    /// </summary>
    public bool IsMoving => !isMoveLocked && (isMouseHolding || isAxisMoving) && currentSpeed > 0.001f;

    /// <summary>
    /// Runs once, guarded by initialized, and fills any unset references from the scene or from
    /// children before locking movement.
    /// </summary>
    public void Init()
    {
        if (initialized) return;

        rb = GetComponent<Rigidbody2D>();
        rb.linearVelocity = Vector2.zero;

        if (mainCamera == null)
            mainCamera = Camera.main;

        if (gameViewRect == null)
        {
            // Falls back to the first RawImage in the scene, accepted only if it shows the main
            // camera's target texture.
            var rawImage = FindFirstObjectByType<RawImage>();
            if (rawImage != null && rawImage.texture == mainCamera?.targetTexture)
                gameViewRect = rawImage.rectTransform;
        }

        if (gameViewCanvas == null && gameViewRect != null)
            gameViewCanvas = gameViewRect.GetComponentInParent<Canvas>();

        if (deliveryInteractor == null)
            deliveryInteractor = GetComponentInChildren<PlayerDeliveryInteractor>();
        if (waterPickupInteractor == null)
            waterPickupInteractor = GetComponentInChildren<PlayerWaterPickupInteractor>();
        if (toiletInteractor == null)
            toiletInteractor = GetComponentInChildren<PlayerToiletInteractor>();

        // ResetForNewGame returns the body to this position.
        initialPosition = transform.position;
        simulatedPos = rb.position;
        currentSpeed = 0f;

        // Removed again in OnDestroy.
        if (driver != null)
            driver.FlowRequested += OnDriverFlowRequested;

        lockedByFlow = true;
        SetMoveLocked(true, true);
        UpdateAnimator(false, lastDirection);

        initialized = true;
    }

    private void OnDestroy()
    {
        if (driver != null)
            driver.FlowRequested -= OnDriverFlowRequested;
    }

    private void FixedUpdate()
    {
        // The physics step right after this applies the last MovePosition.
        movePending = false;
    }

    private void OnDriverFlowRequested(GameDriver.GameFlowRequest req)
    {
        switch (req)
        {
            // InGame unlocks and clears input; Title, Exit and any other request lock movement.
            case GameDriver.GameFlowRequest.InGame:
                lockedByFlow = false;
                SetMoveLocked(false, true);
                return;
            case GameDriver.GameFlowRequest.Title:
            case GameDriver.GameFlowRequest.Exit:
            default:
                lockedByFlow = true;
                SetMoveLocked(true, true);
                return;
        }
    }

    public void ResetForNewGame()
    {
        if (!initialized)
            Init();

        // Position is written to the transform, the body and simulatedPos alike, so the next
        // tick's drift check finds nothing to resync.
        transform.position = initialPosition;
        rb.position = initialPosition;
        rb.linearVelocity = Vector2.zero;
        simulatedPos = initialPosition;

        currentSpeed = 0f;
        ForceStopAndClearInput();
        UpdateAnimator(false, lastDirection);
    }

    public void OnMove(InputAction.CallbackContext ctx)
    {
        if (isMoveLocked) return;

        // Axis input cancels pointer holding, so the latest kind of input wins; releasing the axis
        // with no pointer held stops at once.
        moveAxis = ctx.ReadValue<Vector2>();
        isAxisMoving = moveAxis.sqrMagnitude > axisDeadZone;
        if (isAxisMoving)
            isMouseHolding = false;

        if (!isAxisMoving && !isMouseHolding)
            ForceStop();
    }

    public void OnPoint(InputAction.CallbackContext ctx)
    {
        if (isMoveLocked) return;
        pointerScreenPos = ctx.ReadValue<Vector2>();
    }

    public void OnClick(InputAction.CallbackContext ctx)
    {
        if (isMoveLocked) return;

        if (ctx.performed)
        {
            isMouseHolding = true;

            var control = ctx.control;
            // Only touchscreen button presses request interactions; mouse clicks only move.
            if (control is ButtonControl && control.device is Touchscreen)
                RequestTouchInteraction();

            // Whenever a mouse device exists, its position replaces the pointer target at press
            // time, for touch presses as well.
            if (Mouse.current != null)
                pointerScreenPos = Mouse.current.position.ReadValue();
        }
        else if (ctx.canceled)
        {
            isMouseHolding = false;
            ForceStop();
        }
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (!initialized)
        {
            Debug.LogError("PlayerMoveAgent2D: Init() が呼ばれていません。");
            return UniTask.CompletedTask;
        }

        TickStep();
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Order matters: lock handling, then resync of simulatedPos, then the input check, then
    /// acceleration and a single MovePosition.
    /// </summary>
    private void TickStep()
    {
        float ticks = Mathf.Max(0f, Time.deltaTime * ReferenceTickRate);

        bool busyNow = busy != null && busy.IsBusy;
        if (lockedByFlow || busyNow)
        {
            if (!isMoveLocked)
                SetMoveLocked(true, true);
            currentSpeed = 0f;
            UpdateAnimator(false, lastDirection);
            return;
        }

        // A LockMove with neither flow lock nor busy set is undone here on the next tick, which
        // also clears input.
        if (isMoveLocked)
            SetMoveLocked(false, true);

        // If no move is pending and something other than this agent moved the body more than 0.01
        // units (the square root of 0.0001), simulatedPos adopts the body's position so the next
        // step does not snap it back.
        var driftSqr = (rb.position - simulatedPos).sqrMagnitude;
        if (!movePending && driftSqr > 0.0001f)
            simulatedPos = rb.position;

        if (!isMouseHolding && !isAxisMoving)
        {
            currentSpeed = 0f;
            UpdateAnimator(false, lastDirection);
            return;
        }

        float effectiveMaxSpeed = GetEffectiveMaxSpeed();
        // If the cap falls below the current speed as the gauge rises, speed drops to the cap at
        // once.
        currentSpeed = Mathf.Min(currentSpeed + accelPerTick * ticks, effectiveMaxSpeed);

        Vector2 dir;
        if (isMouseHolding)
        {
            var targetPos = ScreenToWorld2D(pointerScreenPos);
            // Pointer mode is horizontal only: the target and simulated y are pinned to the body's
            // y.
            targetPos.y = rb.position.y;
            simulatedPos.y = rb.position.y;
            var remain = targetPos - simulatedPos;
            float dist = remain.magnitude;
            // When ScreenToWorld2D cannot map the point and returns simulatedPos, the distance is
            // 0, so the agent stops here.
            if (dist <= stopDistance)
            {
                ForceStop();
                return;
            }
            dir = remain / dist;
        }
        else
        {
            // Normalizing keeps diagonals from being faster; the axis deadzone keeps this vector
            // non-zero.
            dir = moveAxis.normalized;
        }

        simulatedPos += dir * (currentSpeed * ticks);
        rb.MovePosition(simulatedPos);
        movePending = true;

        // A purely vertical step (x == 0) counts as facing 1.
        lastDirection = dir.x >= 0 ? 1 : 0;
        UpdateAnimator(true, lastDirection);
    }

    /// <summary>
    /// With maxSpeed 6 and the gauge at 88%, the default curve gives 0.65, so the cap is 3.9.
    /// </summary>
    private float GetEffectiveMaxSpeed()
    {
        if (DataManager.PlayData.level == HypnosisLevelIgnoreUrgeSpeedPenalty)
            return maxSpeed;

        if (peeGauge == null || peeGauge.Max <= 0f)
            return maxSpeed;

        float u = Mathf.Clamp01(peeGauge.Current.CurrentValue / peeGauge.Max);
        float sp = (urgeToSpeedRate != null) ? urgeToSpeedRate.Evaluate(u) : 1f;
        // Guards against a curve that returns NaN or infinity by falling back to full speed.
        if (float.IsNaN(sp) || float.IsInfinity(sp))
            sp = 1f;
        sp = Mathf.Clamp01(sp);
        sp = Mathf.Max(speedRateFloor, sp);
        return maxSpeed * sp;
    }

    /// <summary>
    /// Zeroes speed only; held input persists, so the next tick accelerates again from zero.
    /// </summary>
    public void ForceStop()
    {
        currentSpeed = 0f;
        UpdateAnimator(false, lastDirection);
    }

    public void ForceStopAndClearInput()
    {
        isMouseHolding = false;
        isAxisMoving = false;
        moveAxis = Vector2.zero;
        ForceStop();
    }

    private Vector2 ScreenToWorld2D(Vector2 screenPos)
    {
        if (mainCamera == null)
            return simulatedPos;

        if (mainCamera.targetTexture != null && gameViewRect != null)
        {
            // Screen-space overlay canvases need a null camera for RectTransformUtility.
            Camera uiCamera = (gameViewCanvas != null && gameViewCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? gameViewCanvas.worldCamera
                : null;

            // A press at the centre of the game view gives nx = ny = 0.5, which maps to (160, 90)
            // on a 320x180 target texture; points outside the rect clamp to its edges.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(gameViewRect, screenPos, uiCamera, out var local))
            {
                var rect = gameViewRect.rect;
                float nx = Mathf.InverseLerp(rect.xMin, rect.xMax, local.x);
                float ny = Mathf.InverseLerp(rect.yMin, rect.yMax, local.y);
                float px = Mathf.Lerp(0f, mainCamera.targetTexture.width, Mathf.Clamp01(nx));
                float py = Mathf.Lerp(0f, mainCamera.targetTexture.height, Mathf.Clamp01(ny));
                screenPos = new Vector2(px, py);
            }
        }

        // The depth from the camera to the player puts the converted point on the player's plane.
        float z = Mathf.Abs(mainCamera.transform.position.z - transform.position.z);
        var world = mainCamera.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, z));
        return new Vector2(world.x, world.y);
    }

    private void UpdateAnimator(bool isMoving, int direction)
    {
        if (animator == null) return;
        animator.SetBool("Walk", isMoving);
        animator.SetInteger("Direction", direction);
    }

    /// <summary>
    /// Each interactor that is set receives the request.
    /// </summary>
    private void RequestTouchInteraction()
    {
        if (busy != null && busy.IsBusy) return;

        deliveryInteractor?.RequestInteract();
        waterPickupInteractor?.RequestInteract();
        toiletInteractor?.RequestInteract();
    }
}
