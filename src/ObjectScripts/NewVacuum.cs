/*
 * Runs a powered suction machine that pulls loose storage units toward its nozzle and turns the
 * ones it touches into output items. While the machine is on and powered, FixedUpdate gathers
 * StorageUnits within range of checkOrigin and accelerates those inside a forward cone toward it.
 * ProcessCollisionStay, on the master only, moves a touching unit into the output inventory and
 * destroys it. Players aim the nozzle by dragging two handles. LateUpdate intersects the camera's
 * view ray with a plane and turns the rotor (roll) or sucker (pitch) toward the hit, sending it to
 * others in 10-degree steps and once more on release. A TimeManager callback, registered in Start
 * and removed in DestroyObject, drains fuel.
 */
using UnityEngine;
using Photon.Pun;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.Interaction;
using Game.Audio;
using Game.StorageUnitFramework;
using Game.Player;
using FluffyUnderware.Curvy;
using Game.Utilities;
using Game.Programming;
using Game.TimeManagement;
using Game.Power;
using Game.Manufacturing;
using TMPro;

namespace Game.ObjectScripts
{
    public class NewVacuum : PlaceableObject
    {

        /// <summary>
        /// Event type raised each time a unit is taken into the output.
        /// </summary>
        public class Zucc : MEvent {}


        [Header("Settings")]
        [SerializeField] protected float range = 8f;
        /// <summary>
        /// Pull at zero distance. FixedUpdate scales it down linearly with distance but never below
        /// minForce.
        /// </summary>
        [SerializeField] protected float pullForce = 40f;
        [SerializeField] protected float minForce = 10f;


        /// <summary>
        /// Degrees a dragged handle must move past the last sent angle before a new rotation is
        /// sent to others.
        /// </summary>
        float threshhold = 10; //rotation


        [Header("References")]
        [SerializeField] protected Transform splineStart;
        [SerializeField] protected Transform splineEnd;
        [SerializeField] protected CurvySpline spline;
        [SerializeField] protected BasicUniversalControlPanel ucp;
        [SerializeField] protected ObjectInventory objInv;
        [SerializeField] protected PowerObject powerObj;
        [SerializeField] protected UniversalLight uniLight;
        [SerializeField] protected SmoothLoopedAudio vacuumAudio;
        [SerializeField] protected Transform checkOrigin;
        [SerializeField] protected Transform rotor;
        [SerializeField] protected Transform sucker;
        [SerializeField] protected InteractableObject rotorIntObj;
        [SerializeField] protected InteractableObject suckerIntObj;
        [SerializeField] protected Transform suckerPlane;
        [SerializeField] protected Transform rotorOrigin;
        [SerializeField] protected Transform suckerOrigin;
        /// <summary>
        /// Layers included in the suction search. Units on other layers are never pulled.
        /// </summary>
        [SerializeField] protected LayerMask checkLayerMask;

        /// <summary>
        /// Set while a handle is held, so LateUpdate re-aims that part every frame from the camera
        /// ray.
        /// </summary>
        protected bool draggingRotor = false;
        protected bool draggingSucker = false;




        MVariable_Conditional isOn;
        MVariable_Conditional hasPower;
        MVariable_Number rollAngle; //Represents the vacuum's nozzle roll.
        MVariable_Number pitchAngle; //Represents the vacuum's nozzle pitch.

        Zucc onItemSucked;


        #region Setup
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            isOn = new MVariable_Conditional();
                isOn.SetupVariable("Is on?", "Is the machine currently on?", this, false);
                isOn.onValueChanged += () => { ucp.SetIsOn(isOn.GetValue()); };
                isOn.onValueChanged += UpdateVisuals; 
        
            hasPower = new MVariable_Conditional();
                hasPower.SetupVariable("Has power?", "Does the machine currently have sufficient fuel/power?", this, false, false, true);
        
            rollAngle = new MVariable_Number();
                rollAngle.SetupVariable("Roll angle", "The vacuum's roll angle in degrees. Between -90 and 90.", this, 0d, false, true);

            pitchAngle = new MVariable_Number();
                pitchAngle.SetupVariable("Pitch angle", "The vacuum's pitch angle in degrees. Between -90 and 90.", this, 0d, false, true);
        
            onItemSucked = new Zucc();
                onItemSucked.SetupEvent("On item sucked", "This is executed when an item is sucked into the vaccum.", this);
        }



        #endregion


        #region Interaction Controls
        
        public void RotorHandleInteractStart() //Called by InteractableObject. Enables calculations for hand pull.
        {
            draggingRotor = true;
        }

        public void RotorHandleInteractEnd() //Called by InteractableObject.
        {
            draggingRotor = false;
            // Sends the exact final rotation, because drag updates go out only after 10-degree
            // moves and the last few degrees would otherwise not reach others. Passing false stops
            // receivers from resending it.
            pView.RPC("SetRotorRotation", RpcTarget.Others, rotor.rotation, false); 
        }

     

        public void RotorHandleHovered()
        {
            // Shows the current roll truncated to whole degrees, so 37.8 becomes 37.
            rotorIntObj.SetActionTitle("change roll (" + (int)GetRotorAngle()+ "°)");
        }

        public void SuckerHandleHovered()
        {
            suckerIntObj.SetActionTitle("change pitch (" + (int)GetSuckerAngle()+ "°)");
        }

        public float GetRotorAngle()
        {
            // Signed angle from the rotor's forward to the machine's up, measured around the
            // machine's forward axis.
            return Vector3.SignedAngle(rotor.forward, (transform.up), transform.forward);
        }

        public float GetSuckerAngle()
        {
            // Signed angle from the handle's down direction to the machine's forward, measured
            // around the machine's right axis.
            return Vector3.SignedAngle(-suckerIntObj.transform.up, transform.forward, transform.right);
        }

        public void SuckerHandleInteractStart() //Called by InteractableObject. Enables calculations for hand pull.
        {
            draggingSucker = true;
        }

        public void SuckerHandleInteractEnd() //Called by InteractableObject.
        {
            draggingSucker = false;

            pView.RPC("SetSuckerRotation", RpcTarget.Others, sucker.rotation, false); 

        }
        
        

        /// <summary>
        /// replicate true marks a local change that may be forwarded. false marks a received or
        /// final rotation that is only applied.
        /// </summary>
        [PunRPC] protected virtual void SetRotorRotation(Quaternion rot, bool replicate = true)
        {
            rotor.rotation = rot;

            if(replicate)
            {
                // Throttles network traffic. With a last sent angle of 0, dragging to 7 degrees
                // sends nothing, while 12 degrees sends and records 12.
                if(Mathf.Abs(GetRotorAngle() - lastNetworkedRotorAngle) >= threshhold)
                {
                    pView.RPC("SetRotorRotation", RpcTarget.Others, rot, false); 
                    lastNetworkedRotorAngle = GetRotorAngle();
                }
            } 
            else 
            {
                // Received rotations become the new baseline, so this client measures its own
                // later drags from them.
                lastNetworkedRotorAngle = GetRotorAngle();
            }

            // Stored to one decimal place, so 12.34 becomes 12.3.
            rollAngle.SetValue(Mathf.Round(GetRotorAngle()*10f)/10f, false);
        }

        float lastNetworkedRotorAngle = 0;

        [PunRPC] protected virtual void SetSuckerRotation(Quaternion rot, bool replicate = true)
        {       
            sucker.rotation = rot;
            // The hose spline is rebuilt whenever the pitch changes.
            UpdateSpline();

            if(replicate)
            {
                if(Mathf.Abs(GetSuckerAngle() - lastNetworkedSuckerAngle) >= threshhold)
                {
                    pView.RPC("SetSuckerRotation", RpcTarget.Others, rot, false); 
                    lastNetworkedSuckerAngle = GetSuckerAngle();
                }
            } 
            else 
            {
                // Same baseline rule as for the rotor: a received pitch resets the point that
                // later local drags are measured from.
                lastNetworkedSuckerAngle = GetSuckerAngle();
            }


            pitchAngle.SetValue(Mathf.Round(GetSuckerAngle()*10f)/10f, false);
        }
            
        float lastNetworkedSuckerAngle = 0;
        
        #endregion




        protected override void Start()
        {

            base.Start();

            ucp.onSwitchOn += TurnOn;
            ucp.onSwitchOff += TurnOff;

            objInv.onPowerInserted += UpdateVisuals;
            objInv.onPowerRestored += () => { SetHasFuel(true); };
            objInv.onPowerDepleted += () => { SetHasFuel(false); };

            if(loadedAsCreation) SetHasFuel(false);

            UpdateVisuals();
            UpdateSpline();

            // MinPass is registered here and unregistered in DestroyObject.
            Singleton<TimeManager>.Instance.AddStaggeredMinCallback(MinPass);

            if(PhotonNetwork.IsMasterClient)
            {
                if(isOn.GetValue()) ucp.SetIsOn(true); //If the machine is meant to be on, this ensures the procedure that turns it on is run for other players.
            }

        
            // Applies the stored roll and pitch as turns about each part's local up axis, relative
            // to its current rotation, then reshapes the hose.
            rotor.Rotate(Vector3.up, (float)rollAngle.GetValue());
            sucker.Rotate(Vector3.up, (float)pitchAngle.GetValue());

            UpdateSpline();

        }



        #region RPCs & Calls

        protected override void ObjectDataReceived() //Runs when the object needs to be updated to join conditions.
        {
            base.ObjectDataReceived();
            
            // Same rotation step as in Start, this time using the values received for a joining
            // player.
            rotor.Rotate(Vector3.up, (float)rollAngle.GetValue());
            sucker.Rotate(Vector3.up, (float)pitchAngle.GetValue());

            UpdateSpline();
        }


        public override void ResetObjectForCreation() 
        {
            base.ResetObjectForCreation();
            
            hasPower.SetValue(false, false);
        }

        [PunRPC] public override void DestroyObject(bool replicate = true)
        {

            // Unregisters first, so MinPass is no longer called for this object.
            Singleton<TimeManager>.Instance.RemoveStaggeredMinCallback(MinPass);

            base.DestroyObject(replicate);
        }
        #endregion


        protected void MinPass()
        {
            if(hasPower.GetValue() && isOn.GetValue() && PhotonNetwork.IsMasterClient)
            {
                
                // Master-only drain of pMaxConsumption/60 per callback. A pMaxConsumption of 120
                // drains 2 each time.
                objInv.DrainFuel(powerObj.pMaxConsumption / 60f, true);
            }
        }

        protected override void Update()
        { 
            base.Update(); 


            if(isOn.GetValue() && hasPower.GetValue())
            {
                // Audio targets full volume only while the machine is on and powered, and zero
                // otherwise.
                vacuumAudio.SetVolume(1f, 0.75f);
            }
            else
            {
                vacuumAudio.SetVolume(0f, 1f);
            }
        }

        protected virtual void LateUpdate()
        { 
            base.Update(); 

            if(draggingRotor) //Called when rotor handle is being dragged.
            {
                
                // Ray-plane intersection: the camera's view ray is cut by the plane through the
                // rotor whose normal is -rotor.up, and t is the distance along the ray to that
                // plane.
                Vector3 rayOrigin = Singleton<PlayerCamera>.Instance.transform.position;
                Vector3 rayOnPlane = rotor.transform.position;
                Vector3 planeNormal = -rotor.up;
                float dist = Vector3.Dot(rayOnPlane - rayOrigin, planeNormal);
                float den = Vector3.Dot(Singleton<PlayerCamera>.Instance.transform.forward, planeNormal);

                // A den of 0 means the view is parallel to the plane, and a dist of 0 means the
                // camera lies in it. Either case skips the update for this frame.
                if(den != 0 && dist != 0)
                {
                    float t = dist / den;
                    Vector3 intersectPoint = rayOrigin + Singleton<PlayerCamera>.Instance.transform.forward * t;
                    intersectPoint = rotorOrigin.InverseTransformPoint(intersectPoint);

                    // Clamping the local y to 0 or above keeps the aim point on one side of
                    // rotorOrigin. A point at local y -0.3 is moved onto y 0.
                    intersectPoint.y = Mathf.Clamp(intersectPoint.y, 0, float.MaxValue);

                    intersectPoint = rotorOrigin.TransformPoint(intersectPoint);
                    // Calls the RPC method directly with replicate true, so others receive the
                    // rotation only in threshold steps.
                    SetRotorRotation(Quaternion.LookRotation((intersectPoint - rotor.transform.position).normalized, rotor.up));
                }


                RotorHandleHovered();
            }

            

            if(draggingSucker) //Called when sucker handle is being dragged.
            {
              
                Vector3 rayOrigin = Singleton<PlayerCamera>.Instance.transform.position;
                Vector3 rayOnPlane = suckerPlane.position;
                // Same intersection for the pitch handle, using the plane through suckerPlane with
                // normal -suckerPlane.right. The local z in suckerOrigin space is then clamped to
                // 0 or above.
                Vector3 planeNormal = -suckerPlane.transform.right;
                float dist = Vector3.Dot(rayOnPlane - rayOrigin, planeNormal);
                float den = Vector3.Dot(Singleton<PlayerCamera>.Instance.transform.forward, planeNormal);
             

                if(den != 0 && dist != 0)
                {
                    float t = dist / den;
                    Vector3 intersectPoint = rayOrigin + Singleton<PlayerCamera>.Instance.transform.forward * t;
                    intersectPoint = suckerOrigin.InverseTransformPoint(intersectPoint);
                    
                    intersectPoint.z = Mathf.Clamp(intersectPoint.z, 0, float.MaxValue);

                    intersectPoint = suckerOrigin.TransformPoint(intersectPoint);
                    SetSuckerRotation(Quaternion.LookRotation((intersectPoint - suckerPlane.transform.position).normalized, sucker.up));
                }

                SuckerHandleHovered();
            }

        }




        protected virtual void FixedUpdate() //Causes machine to suck items in if powered and switched on.
        { 
            // Runs every physics step on every client, with no master check.
            if(!this.enabled) return;
            if(!hasPower.GetValue()) return;
            if(!isOn.GetValue()) return;

            

            List<StorageUnit> units = GetAllStorageUnits();
            for(int i = 0; i < units.Count; i++)
            {
                // Holds the radial distance from checkOrigin's local z axis, sqrt(x² + y²), and
                // not a squared length.
                float squareLength = Mathf.Sqrt(Mathf.Pow(checkOrigin.InverseTransformPoint(units[i].transform.position).x,2) + Mathf.Pow(checkOrigin.InverseTransformPoint(units[i].transform.position).y,2));

                // Keeps units inside a forward cone: z must exceed half the radial distance. For
                // example, x 1, y 0, z 1 passes (1 > 0.5), while z 0.4 does not, and units behind
                // are ignored.
                if(checkOrigin.transform.InverseTransformPoint(units[i].transform.position).z > squareLength/2) //Ensures storage unit is further along the z axis than half its distance from the z axis.
                {
                    Vector3 sucDir = (checkOrigin.position - units[i].transform.position).normalized;
                    // Linear falloff clamped between minForce and pullForce. With range 8 and
                    // pullForce 40, a unit 4 away gets 20, and one 7 away would get 5 but is
                    // raised to minForce 10.
                    float sucForce = Mathf.Clamp(pullForce * (1 - (Vector3.Distance(checkOrigin.transform.position, units[i].transform.position) / range)), minForce, pullForce );

                    // Acceleration mode ignores mass, so heavy and light units are pulled alike.
                    units[i].gameObject.GetComponent<Rigidbody>().AddForce(sucDir * sucForce, ForceMode.Acceleration);
                }
            } 
        }

        protected List<StorageUnit> GetAllStorageUnits() //Finds all located storage units within radius of the vaccuum's suction location.
        {
            // Each collider in range adds its parent StorageUnit. A unit with several colliders in
            // the sphere appears several times and is pulled once per entry.
            Collider[] checks = Physics.OverlapSphere(checkOrigin.position, range, checkLayerMask);
            List<StorageUnit> newUnits = new List<StorageUnit>();

            for(int i = 0; i < checks.Length; i++)
            {
                if(checks[i].gameObject.GetComponentInParent<StorageUnit>() != null)
                {
                    StorageUnit unit = checks[i].gameObject.GetComponentInParent<StorageUnit>();
                    newUnits.Add(unit);
                }
            }

            return newUnits;
        }

        protected virtual void UpdateSpline() //Updates the spline to reflect the vacuum's current rotation and angle.
        {
            spline.ControlPointsList[0].transform.position = splineStart.position;
            spline.ControlPointsList[0].transform.rotation = Quaternion.LookRotation(splineStart.forward, splineStart.up);
            // The start point's out handle lies 0.5 units ahead along splineStart's forward.
            spline.ControlPointsList[0].SetBezierHandleOut(splineStart.position + splineStart.forward * 0.5f, Space.World, CurvyBezierModeEnum.None);

            spline.ControlPointsList[1].transform.position = splineEnd.position;
            spline.ControlPointsList[1].transform.rotation = Quaternion.LookRotation(splineEnd.forward, splineEnd.up);
            // The end point's in handle lengthens with the bend, at 0.5 + 0.6 * angle / 90 units
            // behind splineEnd. So 0 degrees gives 0.5, 45 gives 0.8 and 90 gives 1.1.
            spline.ControlPointsList[1].SetBezierHandleIn(splineEnd.position - splineEnd.forward * (0.5f + 0.6f * Vector3.Angle(splineStart.forward, splineEnd.forward) / 90f), Space.World, CurvyBezierModeEnum.None);
        }


        protected virtual void TurnOn()
        {
            // Set locally, then the RPC applies the value and panel state on every client.
            isOn.SetValue(true, false);

            pView.RPC("SetIsOn", RpcTarget.All, true);
        }

        protected virtual void TurnOff()
        {
            isOn.SetValue(false, false);

            pView.RPC("SetIsOn", RpcTarget.All, false);
        }


        [PunRPC] protected virtual void SetIsOn(bool _isOn)
        {
            isOn.SetValue(_isOn, false);
            ucp.SetIsOn(_isOn);

            UpdateVisuals();
        }

        protected virtual void UpdateVisuals() 
        {
            if(isOn.GetValue())
            {
                if(hasPower.GetValue())
                {
                    uniLight.SetColor(UniversalLight.Color.Green);
                } 
                else
                {
                    uniLight.SetColor(UniversalLight.Color.Red);
                }
            }
            else
            {
                uniLight.SetColor(UniversalLight.Color.Off);
            }


        }


        protected void SetHasFuel(bool hasFuel)
        {
            hasPower.SetValue(hasFuel, false);
            // Recolours the light from the new power state.
            UpdateVisuals();
        }


        /// <summary>
        /// Master only. A touching collider on the StorageUnit layer whose unit is not yet
        /// destroyed is moved into the output with its durability, and the unit is then destroyed.
        /// If the output cannot take it, the unit stays in the world and can be taken on a later
        /// call.
        /// </summary>
        public virtual void ProcessCollisionStay(Collider other)
        {
            if(!this.enabled) return;
            if(!PhotonNetwork.IsMasterClient) return;

            if(other.gameObject.layer == LayerMask.NameToLayer("StorageUnit"))
            {
                StorageUnit unit = other.gameObject.GetComponentInParent<StorageUnit>();

                if(unit != null && !unit.destroyed)
                {
                    if(objInv.Output_CanItemBeInserted(unit.storedObjectAssetPath))
                    {
                        objInv.Output_InsertItem(unit.storedObjectAssetPath, 1, unit.storedObjectDurability, false);
                        unit.Destroy();

                        if(PhotonNetwork.IsMasterClient) onItemSucked.InvokeEvent();
                    }
                   
                }
            }
        }

    }   

}
