/*
 * Drives a car by adding physics forces from cross-platform input, but only on the local player's
 * copy, and times how long the car has held the bomb. It reads isLocalPlayer, HasBomb and
 * playersConnected from SetupPlayer. On a collision it asks SetupPlayer to send the take-bomb
 * command. Awake needs a scene object named CountDownT with a Text component, a Renderer, a
 * Rigidbody and an assigned ComObject.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;

public class CarControlls : MonoBehaviour
{
    Rigidbody rb;
    public SetupPlayer Player;

    public Text CountdownText;
    float Countdown = 0f;
    /// <summary>
    /// This car's holder may only lose the bomb once this is set, which happens after more than one
    /// second of holding it.
    /// </summary>
    bool CanGiveBomb = false;
    bool CarHasBomb = false;
    float BombMultiplier = 1.1f;
    //used for the trail render
    public TrailRenderer LeftTrail;
    public TrailRenderer RightTrail;
    public GameObject ComObject;
    public GameObject ObToColor;
    Material Mat;

    private void Awake()
    {
        CountdownText = GameObject.Find("CountDownT").GetComponent<Text>();
        if (ObToColor)
        {
            Mat = ObToColor.GetComponent<Renderer>().material;
        }
        else
        {
            Mat = GetComponent<Renderer>().material;
        }

        rb = GetComponent<Rigidbody>();
        // The centre of mass is moved to ComObject's local position, so ComObject must be assigned
        // before Awake runs.
        rb.centerOfMass = ComObject.transform.localPosition;

    }
    public Color Color;
    public void SetColor(Color InColor)
    {
        Color = InColor;
        Mat.color = Color;
    }
    bool CanDrive;

    float AlphaSpeed;

    public float MaxSpeed;
    public float CarSpeed;
    public float ReverseFactor;
    public float RotationSpeed;
    private float horizontalAxis = 0f;
    Vector3 Location;
    Vector3 Rotation;



    void FixedUpdate()
    {
        //using the raycast to check if you can drive now
        if (Physics.Raycast(transform.position, transform.TransformDirection(Vector3.down), 10f))
        {
            CanDrive = true;
        }
        else
        {
            CanDrive = false;
        }
        //input-output
        if (Player.isLocalPlayer)
        {
            float VelocityN = rb.velocity.magnitude;
            AlphaSpeed = VelocityN / MaxSpeed;

            // Turning ramps up with speed and reaches the full RotationSpeed at 20% of MaxSpeed.
            // With MaxSpeed 50 at speed 5, the value is 5/10 = 0.5, giving half the turn rate, and
            // a car standing still cannot turn.
            float SpeedTurnMagnitude = VelocityN / (MaxSpeed * 0.2f);
            SpeedTurnMagnitude = Mathf.Clamp(SpeedTurnMagnitude, 0, 1);

            float TurnSpeed = Mathf.Lerp(0, RotationSpeed, SpeedTurnMagnitude);
            float TurnInput;
            // Rightward input is cut to 80% while leftward input is used in full.
            if (CrossPlatformInputManager.GetAxisRaw("Horizontal") > 0)
            {
                TurnInput = CrossPlatformInputManager.GetAxisRaw("Horizontal") * 0.8f;
            }
            else
            {
                TurnInput = CrossPlatformInputManager.GetAxisRaw("Horizontal");
            }

            if (CanDrive)
            {
                // BombMultiplier is 1.2 while holding the bomb and 1 otherwise, as set in Update.
                rb.AddRelativeForce(Vector3.forward * CrossPlatformInputManager.GetAxisRaw("Vertical") * CarSpeed * BombMultiplier, ForceMode.Acceleration);
                rb.AddRelativeTorque(Vector3.up * TurnInput * TurnSpeed, ForceMode.Acceleration);

            }
        }


    }


    void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.GetComponent<SetupPlayer>())
        {
            SetupPlayer OtherPlayer = collision.gameObject.GetComponent<SetupPlayer>();
            // This car takes the bomb only if the other car holds it and has held it for more than
            // a second; the command goes through this car's own SetupPlayer.
            if (OtherPlayer.HasBomb && collision.gameObject.GetComponent<CarControlls>().CanGiveBomb)
            {
                Player.CallCmdTakeBomb(OtherPlayer.gameObject);
            }
        }
        else
        {
            CanDrive = true;

        }

    }

    /// <summary>
    /// Runs each frame the bomb is held, but only while more than one player is connected. The
    /// timer shows two decimals, so 12.347 becomes 12.35. Past 35 seconds the car is sent to the
    /// origin upright, the timer restarts and the car stays the bomb holder.
    /// </summary>
    void HasBomb()
    {
        if (Player.playersConnected > 1)
        {
            Countdown += Time.deltaTime;
            CountdownText.text = (Mathf.Round(Countdown * 100) / 100).ToString();
            if (Countdown > 1f)
            {
                CanGiveBomb = true;
            }
            if (Countdown > 35)
            {
                Countdown = 0f;
                transform.position = Vector3.zero;
                transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                Player.NetworkHasBomb = true;
            }
        }


    }

    private void Update()
    {
        if (Player.HasBomb)
        {
            BombMultiplier = 1.2f;
            HasBomb();
        }
        else
        {
            // When not holding the bomb, the timer and the give permission reset, so the next
            // pickup starts from zero.
            BombMultiplier = 1f;
            Countdown = 0f;
            CanGiveBomb = false;
        }

        if (LeftTrail && RightTrail)
        {
            LeftTrail.emitting = true;
            RightTrail.emitting = true;

            // A dot product below 0.866 means the velocity points more than about 30 degrees away
            // from forward, as in a slide. Together with a speed above 35% of MaxSpeed, this makes
            // both trails emit.
            if (Vector3.Dot(rb.velocity.normalized, rb.transform.forward) < 0.866f && AlphaSpeed > 0.35f)
            {
                LeftTrail.emitting = true;
                RightTrail.emitting = true;
            }
            else
            {
                LeftTrail.emitting = false;
                RightTrail.emitting = false;
            }
        }
    }
}
