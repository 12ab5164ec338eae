/*
 * Plain data records that hold the runtime state of placed objects, wire anchors, research
 * progress, three kinds of bots and dropships, so that state can be written out and rebuilt later.
 * Each class is marked Serializable and keeps every value in a public field, which is the form
 * Unity's serializers read. None of them has any behaviour beyond a constructor that copies its
 * arguments into the fields. The classes hold no references to one another: links between saved
 * things are carried only as string identifiers and integer indices. Poses use Unity's Vector2,
 * Vector3 and Quaternion structs, so those values are copied on assignment.
 */
using UnityEngine;


using System;

namespace Game.Saving
{
    /// <summary>
    /// Record for one placed object: its name, a GUID string, and a two-dimensional grid coordinate
    /// rather than a world position.
    /// </summary>
    [Serializable]
    public class VirtualObject_Save
    {
        public string virtualObjectName;
        public string virtualObjectGUID;
        public Vector2 gridCoordinates;

        /// <summary>
        /// Arguments are stored as given, with no check for null or empty strings, so a missing
        /// GUID goes into the record unchanged.
        /// </summary>
        public VirtualObject_Save(string _virtualObjectName, string _virtualObjectGUID, Vector2 _gridCoordinates)
        {
            this.virtualObjectName = _virtualObjectName;
            this.virtualObjectGUID = _virtualObjectGUID;
            this.gridCoordinates = _gridCoordinates;
        }
    }
    /// <summary>
    /// Record for one wire anchor. It saves the anchor's full world position and rotation together
    /// with two string identifiers, one for the anchor itself and one for the object that owns it.
    /// </summary>
    [Serializable]
    public class WireAnchor_Save
    {
        public string ownerObjectGUID;
        public string GUID;

        public Vector3 position;
        public Quaternion rotation;

        public WireAnchor_Save(string _ownerObjectGUID, string _GUID, Vector3 _position, Quaternion _rotation)
        {
            this.ownerObjectGUID = _ownerObjectGUID;
            this.GUID = _GUID;

            this.position = _position;
            this.rotation = _rotation;
        }
    }
    /// <summary>
    /// Record of research state: the active entry as a string, its progress as a float, three
    /// integer counts, and the names of the research already unlocked.
    /// </summary>
    [Serializable]
    public class ResearchSave
    {
        public string activeResearch;
        public float researchProgress;
        public int blueAmount;
        public int orangeAmount;
        public int purpleAmount;
        /// <summary>
        /// The constructor stores the caller's array reference, not a copy, so changing that array
        /// after construction also changes what this record holds.
        /// </summary>
        public string[] unlockedResearch;

        /// <summary>
        /// Parameter order differs from field order here, since the unlocked array is the last
        /// argument, after the three integer counts.
        /// </summary>
        public ResearchSave(string _activeResearch, float _researchProgress, int _blueAmount, int _orangeAmount, int _purpleAmount, string[] _unlockedResearch)
        {
            this.activeResearch = _activeResearch;
            this.researchProgress = _researchProgress;
            this.unlockedResearch = _unlockedResearch;
            this.blueAmount = _blueAmount;
            this.orangeAmount = _orangeAmount;
            this.purpleAmount = _purpleAmount;
            this.unlockedResearch = _unlockedResearch;
        }
    }
    /// <summary>
    /// Record of one drone's physical and behavioural state. Velocity and angular velocity are
    /// saved beside position and rotation, so motion can be restored along with the pose.
    /// </summary>
    [Serializable]
    public class Drone_Save {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float health;
        public float aggressionDelta;
        public float awarenessDelta;
        /// <summary>
        /// The owning factory is an integer index, unlike the string GUIDs used for the bot and its
        /// target further down.
        /// </summary>
        public int ownerFactoryIndex;
        public int currentBehaviour;
        public int currentScoutingLocationIndex;
        public Vector3 guidanceAgentPos;
        public Quaternion guidanceAgentRot;
        public float empTimeLeft;
        public string botGUID;
        public string targetPlayerID;

        /// <summary>
        /// Many neighbouring parameters share a type: three floats for health and the two deltas,
        /// and three ints for factory, behaviour and scouting index. Swapped arguments therefore
        /// compile without error, so callers must follow this exact order.
        /// </summary>
        public Drone_Save(Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _health, float _aggressionDelta, float _awarenessDelta, int _ownerFactoryIndex, int _currentBehaviour, int _currentScoutingLocationIndex, Vector3 _guidanceAgentPos, Quaternion _guidanceAgentRot, float _empTimeLeft, string _botGUID, string _targetPlayerID)
        {
            this.position = _position;
            this.rotation = _rotation;
            this.velocity = _velocity;
            this.angularVelocity = _angularVelocity;
            this.health = _health;
            this.aggressionDelta = _aggressionDelta;
            this.awarenessDelta = _awarenessDelta;
            this.ownerFactoryIndex = _ownerFactoryIndex;
            this.currentBehaviour = _currentBehaviour;
            this.currentScoutingLocationIndex = _currentScoutingLocationIndex;
            this.guidanceAgentPos = _guidanceAgentPos;
            this.guidanceAgentRot = _guidanceAgentRot;
            this.empTimeLeft = _empTimeLeft;
            this.botGUID = _botGUID;
            this.targetPlayerID = _targetPlayerID;
        }
    }
    /// <summary>
    /// Record of one dropship: its 3D pose, 2D start and target points, owning factory index, cargo
    /// type and amount as integers, time since its last cargo drop, and a GUID.
    /// </summary>
    [Serializable]
    public class Dropship_Save {
        public Vector3 position;
        public Quaternion rotation;

        public Vector2 startPosition;
        public Vector2 targetPosition;

        public int ownerFactoryIndex;
        public int cargoType;
        public int cargoAmount;

        public float timeSinceLastCargoDrop;

        public string GUID;

        public Dropship_Save(Vector3 _position, Quaternion _rotation, Vector2 _startPosition, Vector2 _targetPosition, int _ownerFactoryIndex, int _cargoType, int _cargoAmount, float _timeSinceLastCargoDrop, string _GUID)
        {
            this.position = _position;
            this.rotation = _rotation;

            this.startPosition = _startPosition;
            this.targetPosition = _targetPosition;

            this.ownerFactoryIndex = _ownerFactoryIndex;
            this.cargoType = _cargoType;
            this.cargoAmount = _cargoAmount;

            this.timeSinceLastCargoDrop = _timeSinceLastCargoDrop;

            this.GUID = _GUID;
        }
    }

    /// <summary>
    /// Same shape as Drone_Save, but without currentScoutingLocationIndex and with meleeAttackCount
    /// and a dropping flag added.
    /// </summary>
    [Serializable]
    public class Frank_Save {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float health;
        public float aggressionDelta;
        public float awarenessDelta;
        public int ownerFactoryIndex;
        public int currentBehaviour;

        public Vector3 guidanceAgentPos;
        public Quaternion guidanceAgentRot;
        public float empTimeLeft;
        public string botGUID;
        public string targetPlayerID;
        public int meleeAttackCount;
        public bool dropping;

        /// <summary>
        /// Parameter order follows Drone_Save up to the behaviour index, then goes straight to the
        /// guidance agent values because there is no scouting index. The two extra values come
        /// last.
        /// </summary>
        public Frank_Save(Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _health, float _aggressionDelta, float _awarenessDelta, int _ownerFactoryIndex, int _currentBehaviour, Vector3 _guidanceAgentPos, Quaternion _guidanceAgentRot, float _empTimeLeft, string _botGUID, string _targetPlayerID, int _meleeAttackCount, bool _dropping)
        {
            this.position = _position;
            this.rotation = _rotation;
            this.velocity = _velocity;
            this.angularVelocity = _angularVelocity;
            this.health = _health;
            this.aggressionDelta = _aggressionDelta;
            this.awarenessDelta = _awarenessDelta;
            this.ownerFactoryIndex = _ownerFactoryIndex;
            this.currentBehaviour = _currentBehaviour;
            this.guidanceAgentPos = _guidanceAgentPos;
            this.guidanceAgentRot = _guidanceAgentRot;
            this.empTimeLeft = _empTimeLeft;
            this.botGUID = _botGUID;
            this.targetPlayerID = _targetPlayerID;
            this.meleeAttackCount = _meleeAttackCount;
            this.dropping = _dropping;
        }

    }
    /// <summary>
    /// Same fields as Drone_Save, plus the isIntroRobot and dropping flags.
    /// </summary>
    [Serializable]
    public class Robot_Save {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float health;
        public float aggressionDelta;
        public float awarenessDelta;
        public int ownerFactoryIndex;
        public int currentBehaviour;
        public int currentScoutingLocationIndex;

        public Vector3 guidanceAgentPos;
        public Quaternion guidanceAgentRot;
        public bool isIntroRobot;
        public float empTimeLeft;
        public string botGUID;
        public string targetPlayerID;
        public bool dropping;

        /// <summary>
        /// isIntroRobot is taken between guidanceAgentRot and empTimeLeft but is assigned last.
        /// Assignment order has no effect because each line writes a different field, so only the
        /// parameter order matters to callers.
        /// </summary>
        public Robot_Save(Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _health, float _aggressionDelta, float _awarenessDelta, int _ownerFactoryIndex, int _currentBehaviour, int _currentScoutingLocationIndex, Vector3 _guidanceAgentPos, Quaternion _guidanceAgentRot, bool _isIntroRobot, float _empTimeLeft, string _botGUID, string _targetPlayerID, bool _dropping)
        {
            this.position = _position;
            this.rotation = _rotation;
            this.velocity = _velocity;
            this.angularVelocity = _angularVelocity;
            this.health = _health;
            this.aggressionDelta = _aggressionDelta;
            this.awarenessDelta = _awarenessDelta;
            this.ownerFactoryIndex = _ownerFactoryIndex;
            this.currentBehaviour = _currentBehaviour;
            this.currentScoutingLocationIndex = _currentScoutingLocationIndex;
            this.guidanceAgentPos = _guidanceAgentPos;
            this.guidanceAgentRot = _guidanceAgentRot;
            this.empTimeLeft = _empTimeLeft;
            this.botGUID = _botGUID;
            this.targetPlayerID = _targetPlayerID;
            this.dropping = _dropping;

            this.isIntroRobot = _isIntroRobot;
        }
    }
}
