/*
 * Holds the plain data records that a saved world is written from and read back into; apart from
 * constructors they have no methods. Each constructor copies its arguments into public fields. In
 * a derived record the base constructor runs first, so shared fields are filled before the
 * subclass adds its own. Records refer to one another only through GUID strings, indexes and asset
 * paths, never through object references, so links between objects have to be rebuilt by matching
 * those strings after loading. PlaceableObject_Save is the one constructor that changes data on
 * the way in: it rounds position, rotation and both velocities to three decimals.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Game.Saving
{
    /// <summary>
    /// Adds a research station's progress to the shared placed-object fields: a float time, one
    /// integer count per science colour, and one liquid level per colour.
    /// </summary>
    public class ResearchStation_Save : PlaceableObject_Save
    {
        public float providedTime;
        public int providedBlueScience;
        public int providedOrangeScience;
        public int providedPurpleScience;
        public float liquidScale_Blue;
        public float liquidScale_Orange;
        public float liquidScale_Purple;
        /// <summary>
        /// This constructor takes position and rotation before the prefab asset path, but the base
        /// constructor takes the path first, so the arguments are passed on in a different order.
        /// Keep both orders in mind when you add parameters.
        /// </summary>
        public ResearchStation_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, float _providedTime, int _providedBlueScience, int _providedOrangeScience, int _providedPurpleScience, float _liquidLevel_Blue, float _liquidLevel_Orange, float _liquidLevel_Purple) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            providedTime = _providedTime;
            providedBlueScience = _providedBlueScience;
            providedOrangeScience = _providedOrangeScience;
            providedPurpleScience = _providedPurpleScience;
            // The arguments named _liquidLevel_* are stored in the liquidScale_* fields. The names
            // differ, but each colour maps to the field of the same colour.
            liquidScale_Blue = _liquidLevel_Blue;
            liquidScale_Orange = _liquidLevel_Orange;
            liquidScale_Purple = _liquidLevel_Purple;
        }
    }
    /// <summary>
    /// Adds the fan's own angular and linear velocity vectors to the body's state. Only the base
    /// body vectors are rounded; these two fan vectors are stored exactly as given.
    /// </summary>
    public class ElectricFan_Save : PlaceableObject_Save
    {
        public Vector3 fanAngularVelocity;
        public Vector3 fanVelocity;
        public ElectricFan_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, Vector3 _fanAngularVelocity, Vector3 _fanVelocity) : base(_entityName, objectGUID, _objectType,_objectPrefabAssetPath, _position, _rotation,_velocity, _angularVelocity, _currentHealth)
        {
            fanAngularVelocity = _fanAngularVelocity;
            fanVelocity = _fanVelocity;
        }
    }
    /// <summary>
    /// Stores the rotor's angular velocity next to the motor body's state. The rotor vector is not
    /// rounded, while the body's own velocities are rounded by the base constructor.
    /// </summary>
    public class ElectricMotor_Save : PlaceableObject_Save
    {
       public Vector3 rotorAngularVelocity;

        public ElectricMotor_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, Vector3 _rotorAngularVelocity) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            rotorAngularVelocity = _rotorAngularVelocity;
        }
    }
    /// <summary>
    /// Has the same shape as ElectricMotor_Save: one unrounded rotor angular velocity on top of the
    /// placed-object fields.
    /// </summary>
    public class SpinningBladeTrap_Save : PlaceableObject_Save
    {
        public Vector3 rotorAngularVelocity;
        public SpinningBladeTrap_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, Vector3 _rotorAngularVelocity) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            rotorAngularVelocity = _rotorAngularVelocity;
        }
    }

    /// <summary>
    /// Holds the metadata for a saved blueprint. The creation date is kept as a string, so its
    /// format is whatever the caller supplies; nothing here parses or checks it.
    /// </summary>
    public class CodeBlueprint_Save
    {
        public string blueprintName;
        public string creatorSteamID;
        public string dateOfCreation;
        public bool hasBeenUploaded;
        public CodeBlueprint_Save(string _blueprintName, string _creatorSteamID, string _dateOfCreation, bool _hasBeenUploaded)
        {
            blueprintName = _blueprintName;
            creatorSteamID = _creatorSteamID;
            dateOfCreation = _dateOfCreation;
            hasBeenUploaded = _hasBeenUploaded;
        }
    }
    /// <summary>
    /// Holds the metadata for a saved creation. The build point it belongs to is recorded as an
    /// owner ID string plus an integer index, and creationVersion is a float supplied by the
    /// caller.
    /// </summary>
    public class Creation_Save
    {
        public string creationName;
        public string creatorSteamID;
        public string dateOfCreation;
        public string buildPointOwnerID;
        public int buildPointIndex;
        public bool hasBeenUploaded;
        public float creationVersion;
        public Creation_Save(string _creationName, string _creatorSteamID, string _dateOfCreation, string _buildPointOwnerID, int _buildPointIndex, bool _hasBeenUploaded, float _creationVersion)
        {
            creationName = _creationName;
            creatorSteamID = _creatorSteamID;
            dateOfCreation = _dateOfCreation;
            buildPointOwnerID = _buildPointOwnerID;
            buildPointIndex = _buildPointIndex;
            hasBeenUploaded = _hasBeenUploaded;
            creationVersion = _creationVersion;
        }
    }
    /// <summary>
    /// Describes one parameter of an object event. The parameter type is stored as an integer
    /// index, and its position among its siblings as a second index. It points to its event only
    /// through the ownerEventGUID string.
    /// </summary>
    [System.Serializable]
    public class ObjectEventParameter_Save
    {
        public string parameterName;
        public int parameterTypeIndex;
        public int parameterSiblingIndex;
        public string parameterGUID;
        public string ownerEventGUID;
        public ObjectEventParameter_Save(string _parameterName, int _parameterTypeIndex, int _parameterSiblingIndex, string _parameterGUID, string _ownerEventGUID)
        {
            parameterName = _parameterName;
            parameterTypeIndex = _parameterTypeIndex;
            parameterSiblingIndex = _parameterSiblingIndex;
            parameterGUID = _parameterGUID;
            ownerEventGUID = _ownerEventGUID;
        }
    }
    /// <summary>
    /// Describes one object event. Two flags control whether the player may edit it and whether the
    /// player may invoke it. It also stores the event's sibling position, the GUID of the object
    /// that owns it, its own GUID, and whether it was shown expanded.
    /// </summary>
    [System.Serializable]
    public class ObjectEvent_Save
    {
        public string eventName;
        public bool canPlayerEditEvent;
        public bool canPlayerInvokeEvent;
        public int eventSiblingIndex;
        public string eventOwnerGUID;
        public string eventGUID;
        public bool isExpanded;
        public ObjectEvent_Save(string _eventName, bool _canPlayerEditEvent, bool _canPlayerInvokeEvent, int _eventSiblingIndex, string _eventOwnerGUID, string _eventGUID, bool _isExpanded)
        {
            eventName = _eventName;
            canPlayerEditEvent = _canPlayerEditEvent;
            canPlayerInvokeEvent = _canPlayerInvokeEvent;
            eventSiblingIndex = _eventSiblingIndex;
            eventOwnerGUID = _eventOwnerGUID;
            eventGUID = _eventGUID;
            isExpanded = _isExpanded;
        }
    }
   
    /// <summary>
    /// Stores one factory's tuning, keyed by an integer index. The aggression and awareness values
    /// are named as deltas, and the mercy chance is a float whose range is not checked here.
    /// </summary>
    public class Factory_Save
    {
        public int factoryIndex;
        public float aggressionDelta;
        public float awarenessDelta;
        public float mercyChance;
        public Factory_Save(int _factoryIndex, float _aggressionDelta, float _awarenessDelta, float _mercyChance)
        {
            factoryIndex = _factoryIndex;
            aggressionDelta = _aggressionDelta;
            awarenessDelta = _awarenessDelta;
            mercyChance = _mercyChance;
        }
    }
    /// <summary>
    /// Stores only the tank's fill level as a float. No range is enforced, so a caller may pass a
    /// value from 0 to 1 or from 0 to 100.
    /// </summary>
    public class FuelTank_Save
    {
        public float percentageFilled;
        public FuelTank_Save(float _percentageFilled)
        {
            percentageFilled = _percentageFilled;
        }
    }
    
    /// <summary>
    /// This is the base record for one input or output on a code block. Each subclass adds a single
    /// field named value, and its type depends on the data kind. The ioIndex orders the port on its
    /// block, and ioGUID identifies it for links.
    /// </summary>
    [System.Serializable]
    public class IO_Save
    {
        public bool isInput; //false is if its an output
        public int ioIndex;
        public string ioGUID;
        public IO_Save(bool _isInput, int _ioIndex, string _ioGUID)
        {
            isInput = _isInput;
            ioIndex = _ioIndex;
            ioGUID = _ioGUID;
        }
    }
    /// <summary>
    /// Stores a boolean port value as a bool.
    /// </summary>
    [System.Serializable]
    public class IO_Save_DBool : IO_Save
    {
        public bool value;
        public IO_Save_DBool(bool _isInput, int _ioIndex, string _ioGUID, bool _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    /// <summary>
    /// Stores a colour port value as an int, not as a Color, so the colour is encoded in that
    /// integer by the caller.
    /// </summary>
    [System.Serializable]
    public class IO_Save_DColor : IO_Save
    {
        public int value;
        public IO_Save_DColor(bool _isInput, int _ioIndex, string _ioGUID, int _value) : base(_isInput, _ioIndex, _ioGUID) 
        {
            value = _value;
        }
    }
    /// <summary>
    /// Stores the value of an execute port as a bool.
    /// </summary>
    [System.Serializable]
    public class IO_Save_DExecute : IO_Save
    {
        public bool value;
        public IO_Save_DExecute(bool _isInput, int _ioIndex, string _ioGUID, bool _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    /// <summary>
    /// Keeps the numeric port value as text, not as a float, so the full decimal precision survives
    /// the save.
    /// </summary>
    [System.Serializable]
    public class IO_Save_DNumber : IO_Save
    {
        public string value;
        public IO_Save_DNumber(bool _isInput, int _ioIndex, string _ioGUID, decimal _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            // decimal.ToString() with no arguments uses the current culture. For example, 1.5m
            // becomes "1.5" under an English culture but "1,5" under a German one, so the text
            // must be parsed back under a compatible culture.
            value = _value.ToString();
        }
    }
    [System.Serializable]
    public class IO_Save_DObject : IO_Save
    {
        /// <summary>
        /// Holds an object reference as a string, presumably the referenced object's identifier.
        /// The record itself does not limit the format.
        /// </summary>
        public string value;
        public IO_Save_DObject(bool _isInput, int _ioIndex, string _ioGUID, string _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    [System.Serializable]
    public class IO_Save_DObjectEvent : IO_Save
    {
        public string value; //This value will be the GUID of the referenced objectEvent
        public IO_Save_DObjectEvent(bool _isInput, int _ioIndex, string _ioGUID, string _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    [System.Serializable]
    public class IO_Save_DObjectVariable : IO_Save
    {
        /// <summary>
        /// Stores the variable reference as a string, like the other object-valued port records.
        /// </summary>
        public string value;
        public IO_Save_DObjectVariable(bool _isInput, int _ioIndex, string _ioGUID, string _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    /// <summary>
    /// Stores the percentage as a float with no clamping, so any float written in is kept
    /// unchanged.
    /// </summary>
    [System.Serializable]
    public class IO_Save_Percentage : IO_Save
    {
        public float value;
        public IO_Save_Percentage(bool _isInput, int _ioIndex, string _ioGUID, float _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
    [System.Serializable]
    public class IO_Save_DText : IO_Save
    {
        /// <summary>
        /// Holds free text, which may be empty or null; the constructor does not check it.
        /// </summary>
        public string value;
        public IO_Save_DText(bool _isInput, int _ioIndex, string _ioGUID, string _value) : base(_isInput, _ioIndex, _ioGUID)
        {
            value = _value;
        }
    }
   
    /// <summary>
    /// Stores one link between two ports by their GUIDs. ownerObjectGUID names the object the link
    /// belongs to, and linkIndexInSource orders it among the links that leave the same source.
    /// </summary>
    [System.Serializable]
    public class Function_Link_Save
    {
        public string sourceGUID;
        public string destinationGUID;
        public string linkGUID;
        public string ownerObjectGUID;
        public int linkIndexInSource;
        public Function_Link_Save( string _sourceGUID, string _destinationGUID, string _linkGUID, string _ownerObjectGUID, int _linkIndexInSource)
        {
            sourceGUID = _sourceGUID;
            destinationGUID = _destinationGUID;
            linkGUID = _linkGUID;
            ownerObjectGUID = _ownerObjectGUID;
            linkIndexInSource = _linkIndexInSource;
        }
    }
    /// <summary>
    /// Stores one placed function block. The block is tied to the object that holds it and to the
    /// object its implementation comes from, and the two may be different. The asset path is kept
    /// next to the owner GUID.
    /// </summary>
    [System.Serializable]
    public class Function_Save
    {
        public string instanceGUID;
        public string instanceOwnerGUID; // the GUID of the object that has this function
        public string implementationOwnerGUID; // the GUID of the object that the functions implementation is from
        /// <summary>
        /// Stores the block's 2D position in its editor panel together with its sibling index.
        /// Restoring both keeps the layout and the drawing order.
        /// </summary>
        public Vector2 functionRectPosition;
        public int blockRectSiblingIndex;
        public bool isCommonFunction;
        public int functionSourceIndex;
        /// <summary>
        /// isExecuting and executedInputGUID record whether a run was in progress at save time and
        /// which input started it.
        /// </summary>
        public bool isExecuting;
        public string executedInputGUID;
        public string implementationOwnerAssetPath;
        public Function_Save(string _instanceGUID, string _instanceOwnerGUID, string _implementationOwnerGUID, Vector2 _functionRectPosition,  int _blockRectSiblingIndex, bool _isCommonFunction, int _functionSourceIndex, bool _isExecuting, string _executedInputGUID, string _implementationAssetPath)
        {
            instanceGUID = _instanceGUID;
            instanceOwnerGUID = _instanceOwnerGUID;
            implementationOwnerGUID = _implementationOwnerGUID;
            functionRectPosition = _functionRectPosition;
            blockRectSiblingIndex = _blockRectSiblingIndex;
            isCommonFunction = _isCommonFunction;
            functionSourceIndex = _functionSourceIndex;
            isExecuting = _isExecuting;
            executedInputGUID = _executedInputGUID;
            implementationOwnerAssetPath = _implementationAssetPath;
        }
    }
   
    /// <summary>
    /// Holds the world's difficulty settings as multipliers, rates, counts, an index for wave
    /// frequency, and two rule flags. Values are stored as given, with no range checks.
    /// </summary>
    public class GameDifficultySave
    {
        //This was added so that this wouldnt break if we updated this class and a user loaded into the game. So to keep it free of breaking changes we add the (.._NEW) to the variable. 
        public float treeRegenRate_NEW = 1f;
        public float speedMultiplier;
        public float vitalsDrainRate;
        public float staminaDrainRate;
        public float craftingCostMultiplier;
        public int enemyWaveFrequencyIndex;
        public float enemyWaveSizeMultiplier;
        public int maxWanderingEnemies;
        public float resourceAmountMultiplier;
        public float oreRegenRate;
        public float treeRegenRate;
        public float playerDamageMultiplier;
        public float enemyDamageMultiplier;
        public float machineAgainstPlayerDamageMultiplier;
        public float machineAgainstEnemyDamageMultiplier;
        public float enemyDamageAgainstObjectsMultiplier;
        public bool pvp;
        public bool researchRequired;
        public GameDifficultySave(float _speedMultiplier, float _vitalsDrainRate, float _staminaDrainRate, float _craftingCostMultiplier, int _enemyWaveFrequencyIndex, float _enemyWaveSizeMultiplier, int _maxWanderingEnemies, float _resourceAmountMultiplier, float _oreRegenRate, float _treeRegenRate, float _playerDamageMultiplier, float _enemyDamgeMultiplier, float _machineAgainstPlayerDamageMultiplier, float _machineAgainstEnemyDamageMultiplier, float _enemyDamageAgainstObjectsMultiplier, bool _pvp, bool _researchRequired)
        {
            speedMultiplier = _speedMultiplier;
            vitalsDrainRate = _vitalsDrainRate;
            staminaDrainRate = _staminaDrainRate;
            craftingCostMultiplier = _craftingCostMultiplier;
            enemyWaveFrequencyIndex = _enemyWaveFrequencyIndex;
            enemyWaveSizeMultiplier = _enemyWaveSizeMultiplier;
            maxWanderingEnemies = _maxWanderingEnemies;
            resourceAmountMultiplier = _resourceAmountMultiplier;
            oreRegenRate = _oreRegenRate;
            // The tree regen argument is written into treeRegenRate_NEW. Its field initializer of
            // 1 is the value the field holds before this assignment runs.
            treeRegenRate_NEW = _treeRegenRate;
            playerDamageMultiplier = _playerDamageMultiplier;
            // The argument is spelled _enemyDamgeMultiplier; it fills enemyDamageMultiplier.
            enemyDamageMultiplier = _enemyDamgeMultiplier;
            machineAgainstPlayerDamageMultiplier = _machineAgainstPlayerDamageMultiplier;
            machineAgainstEnemyDamageMultiplier = _machineAgainstEnemyDamageMultiplier;
            enemyDamageAgainstObjectsMultiplier = _enemyDamageAgainstObjectsMultiplier;
            pvp = _pvp;
            researchRequired = _researchRequired;
        }
    }
    /// <summary>
    /// Holds save-slot metadata and the world clock. Both dates are strings in whatever format the
    /// caller chose. Time of day and elapsed days are integers, while time since creation is a
    /// float.
    /// </summary>
    public class GameSave 
    {
        public string saveName;
        public int gameMode;
        public int mapIndex;
        public string dateOfCreation;
        public string lastPlayedDate;
        public int timeOfDay;
        public float timeSinceGameCreated;
        public int elapsedDays;
        public bool postUpdate;
        public int spawnLocationIndex;
        public int daysSurvived;
        public bool crystalsRandomized;
        public float creationVersion;

        public GameSave(string _saveName, int _gameMode, int _mapIndex, string _dateOfCreation, string _lastPlayedDate, int _timeOfDay, float _timeSinceGameCreated, int _elapsedDays, bool _postUpdate, int _spawnLocationIndex, int _daysSurvived, bool _crystalsRandomized, float _creationVersion)
        {
            saveName = _saveName;
            gameMode = _gameMode;
            mapIndex = _mapIndex;
            dateOfCreation = _dateOfCreation;
            lastPlayedDate = _lastPlayedDate;
            timeOfDay = _timeOfDay;
            timeSinceGameCreated = _timeSinceGameCreated;
            creationVersion = _creationVersion;

            elapsedDays = _elapsedDays;
            postUpdate = _postUpdate;
            spawnLocationIndex = _spawnLocationIndex;
            daysSurvived = _daysSurvived;
            crystalsRandomized = _crystalsRandomized;
        }
    }
    /// <summary>
    /// Stores one hotbar stack by its item asset path. It records a count, a flag for infinite
    /// stacks, the hotbar slot index, and a float durability.
    /// </summary>
    public class HotbarItem_Save
    {
        public string objectAssetPath;
        public int amount;
        public bool isInfinite;
        public int hotbarIndex;
        public float durability;
        public HotbarItem_Save(string _objectAssetPath, int _amount, bool _isInfinite, int _hotbarIndex, float _durability)
        {
            objectAssetPath = _objectAssetPath;
            amount = _amount;
            isInfinite = _isInfinite;
            hotbarIndex = _hotbarIndex;
            durability = _durability;
        }
    }
    /// <summary>
    /// Has the same layout as HotbarItem_Save, except that the slot is an inventory index and not a
    /// hotbar index.
    /// </summary>
    public class InventoryItem_Save
    {
        public string objectAssetPath;
        public int amount;
        public bool isInfinite;
        public int inventoryIndex;
        public float durability;
        public InventoryItem_Save(string _objectAssetPath, int _amount, bool _isInfinite, int _inventoryIndex, float _durability)
        {
            objectAssetPath = _objectAssetPath;
            amount = _amount;
            isInfinite = _isInfinite;
            inventoryIndex = _inventoryIndex;
            durability = _durability;
        }
    }
    /// <summary>
    /// Stores a storage unit's transform, its motion and its owner's ID. Unlike
    /// PlaceableObject_Save, it keeps the vectors at full precision.
    /// </summary>
    public class InventoryStorageUnit_Save
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public string owner_SteamID;
        public string GUID;
        public InventoryStorageUnit_Save(Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, string _owner_SteamID, string _GUID)
        {
            position = _position;
            rotation = _rotation;
            velocity = _velocity;
            angularVelocity = _angularVelocity;
            owner_SteamID = _owner_SteamID;
            GUID = _GUID;
        }
    }


    /// <summary>
    /// Stores the count in the fuel slot as an integer and the fuel being consumed as a float
    /// amount.
    /// </summary>
    public class CoalHopper_Save
    {
        public int fuelSlotAmount;
        public float currentFuelAmount;
        public CoalHopper_Save(int _fuelSlotAmount, float _currentFuelAmount)
        {
            fuelSlotAmount = _fuelSlotAmount;
            currentFuelAmount = _currentFuelAmount;
        }
    }
    
    
   
   
    /// <summary>
    /// Ties one of this object's IO indexes to a port on another object. That port is given by the
    /// other object's GUID and its own index.
    /// </summary>
    public class MachineIO_Save
    {
        public int ioIndex;
        public string linkedIOObjectGUID; //could be a storage unit, a machine, or a light
        public int linkedIOIndex;
        public MachineIO_Save(int _ioIndex, string _linkedIOObjectGUID, int _linkedIOIndex)
        {
            ioIndex = _ioIndex;
            linkedIOObjectGUID = _linkedIOObjectGUID;
            linkedIOIndex = _linkedIOIndex;
        }
    }
    /// <summary>
    /// Extends an inventory slot with the asset path of the item chosen for output. The chosen item
    /// is kept apart from the stack that is actually stored.
    /// </summary>
    public class ObjectInventoryOutputSlot_Save : ObjectInventorySlot_Save
    {
        public string selectedItemAssetPath;
        public ObjectInventoryOutputSlot_Save(int _slotIndex, int _slotType,string _storedItemAssetPath, int _storedItemAmount, float _storedItemDurability, string _selectedItemAssetPath) : base(_slotIndex,_slotType, _storedItemAssetPath, _storedItemAmount, _storedItemDurability)
        {
            selectedItemAssetPath = _selectedItemAssetPath;
        }
    }
    /// <summary>
    /// This is the base record for one slot inside an object's inventory. The slot type is an
    /// integer code, and the stored stack is given by its asset path, amount and durability.
    /// </summary>
    public class ObjectInventorySlot_Save
    {
        public int slotIndex;
        public int slotType;
        public string storedItemAssetPath;
        public int storedItemAmount;
        public float storedItemDurability;
        // The fuel slot's file also keeps what is left of the fuel item being burnt.
        public float activeFuelRemaining;
        /// <summary>
        /// The constructor does not set activeFuelRemaining, so it stays 0 until someone assigns it
        /// after construction.
        /// </summary>
        public ObjectInventorySlot_Save(int _slotIndex, int _slotType, string _storedItemAssetPath, int _storedItemAmount, float _storedItemDurability)
        {
            slotIndex = _slotIndex;
            slotType = _slotType;
            storedItemAssetPath = _storedItemAssetPath;
            storedItemAmount = _storedItemAmount;
            storedItemDurability = _storedItemDurability;
        }
    }
   
    public class UCP_Save : MonoBehaviour
    {
        public bool isOn; // is it on
        public UCP_Save(bool _isOn)
        {
            isOn = _isOn;
        }
    }
    /// <summary>
    /// Identifies a farmable resource only by its name string. Matching it back to the world object
    /// depends on that name being unique.
    /// </summary>
    public class AgriculturalNaturalResource_Save
    {
        public string resourceName;
        public AgriculturalNaturalResource_Save(string _resourceName)
        {
            resourceName = _resourceName;
        }
    }
    /// <summary>
    /// Stores a crystal by its object name, along with whether it still exists and how far it has
    /// been mined.
    /// </summary>
    public class CrystalSource_Save
    {
        public string resourceObjectName;
        public bool exists;
        public float hitProgress;
        public CrystalSource_Save(string _resourceObjectName, bool _exists, float _hitProgress)
        {
            resourceObjectName = _resourceObjectName;
            exists = _exists;
            hitProgress = _hitProgress;
        }
    }
    /// <summary>
    /// Records the harvest state and two integer regrow timers. The code does not check that
    /// currentRegrowTime is at most requiredRegrowTime.
    /// </summary>
    public class HarvestableResource_Save
    {
        public string resourceName;
        public bool isHarvested;
        public int requiredRegrowTime;        
        public int currentRegrowTime;
        public HarvestableResource_Save(string _resourceName, bool _isHarvested, int _requiredRegrowTime, int _currentRegrowTime)
        {
            resourceName = _resourceName;
            isHarvested = _isHarvested;
            requiredRegrowTime = _requiredRegrowTime;
            currentRegrowTime = _currentRegrowTime;
        }
    }
    /// <summary>
    /// Stores a resource node by its object name, along with its remaining amount and its hit
    /// progress.
    /// </summary>
    public class NaturalResource_Save
    {
        public string resourceObjectName;
        public int amount;
        public float hitProgress;
        public NaturalResource_Save( string _resourceObjectName, int _amount, float _hitProgress)
        {
            resourceObjectName = _resourceObjectName;
            amount = _amount;
            hitProgress = _hitProgress;
        }
    }
    /// <summary>
    /// Stores a tree by its object name, along with how many whole hours it has been dead and its
    /// hit progress.
    /// </summary>
    public class Tree_Save
    {
        public string resourceObjectName;
        public int timeDead_Hours;
        public float hitProgress;
        public Tree_Save(string _resourceObjectName, int _timeDead_Hours, float _hitProgress)
        {
            resourceObjectName = _resourceObjectName;
            timeDead_Hours = _timeDead_Hours;
            hitProgress = _hitProgress;
        }
    }


    /// <summary>
    /// Stores a link between two objects as two GUIDs, a sibling index for each end, and the link's
    /// own GUID. The ends are kept in their given order as obj1 and obj2.
    /// </summary>
    [System.Serializable]
    public class ObjectLink_Save
    {
        public string obj1GUID;
        public string obj2GUID;
        public int obj1SiblingIndex;
        public int obj2SiblingIndex;
        public string linkGUID;
        public ObjectLink_Save(string _obj1GUID, string _obj2GUID, int _obj1SiblingIndex, int _obj2SiblingIndex, string _linkGUID)
        {
            obj1GUID = _obj1GUID;
            obj2GUID = _obj2GUID;
            obj1SiblingIndex = _obj1SiblingIndex;
            obj2SiblingIndex = _obj2SiblingIndex;
            linkGUID = _linkGUID;
        }
    }
   
    /// <summary>
    /// This is the root record for any crafted object. It holds the entity name, a GUID, a type
    /// string and the prefab asset path used to spawn it again.
    /// </summary>
    public class CraftableObject_Save
    {
        public string entityName;
        public string objectGUID;
        public string objectType;
        public string objectPrefabAssetPath;
       
        public CraftableObject_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath)
        {
            
            entityName = _entityName;
            objectGUID = _objectGUID;
            objectType = _objectType;
            objectPrefabAssetPath = _objectPrefabAssetPath;
        }
    }
    /// <summary>
    /// Adds transform, motion and health to the craftable-object fields. The machine records at the
    /// top of this file extend this class.
    /// </summary>
    public class PlaceableObject_Save : CraftableObject_Save
    {
        //position is stored so the object will load in correct world position, if world isnt saved, but object is placed in world when loaded will the object will load in position where world was saved
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float currentHealth;
        public PlaceableObject_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath)
        {
            entityName = _entityName;
            //3 digits after the decimal place will suffice
            position = new Vector3(Mathf.Round(_position.x * 1000) / 1000, Mathf.Round(_position.y * 1000) / 1000, Mathf.Round(_position.z * 1000) / 1000);
            // Each component is multiplied by 1000, passed to Mathf.Round, and divided by 1000.
            // For example, 1.23456 becomes 1234.56, then 1235, then 1.235. Exact halves round to
            // the even integer, so 0.0025 becomes 2.5, then 2, then 0.002. Rotation x, y, z and w
            // are each rounded on their own in this way.
            rotation = new Quaternion(Mathf.Round(_rotation.x * 1000) / 1000, Mathf.Round(_rotation.y * 1000) / 1000, Mathf.Round(_rotation.z * 1000) / 1000, Mathf.Round(_rotation.w * 1000) / 1000);
            velocity = new Vector3(Mathf.Round(_velocity.x * 1000) / 1000, Mathf.Round(_velocity.y * 1000) / 1000, Mathf.Round(_velocity.z * 1000) / 1000);
            angularVelocity = new Vector3(Mathf.Round(_angularVelocity.x * 1000) / 1000, Mathf.Round(_angularVelocity.y * 1000) / 1000, Mathf.Round(_angularVelocity.z * 1000) / 1000);
            // Health is the one value here that is stored without rounding.
            currentHealth = _currentHealth;
        }
    }


    /// <summary>
    /// Holds one player's state: transform, camera rotation, movement, hotbar and building options,
    /// vitals, tutorial stage, and the GUID of the last bed used.
    /// </summary>
    [System.Serializable]
    public class Player_Save
    {
        //position
        public Vector3 playerPosition;
        //rotation
        public Quaternion playerRotation;
        //camerarotation
        public Quaternion playerCameraRotation;
        //movementVector
        public Vector3 movementVector;

        //Hotbar data.
        public int equipIndex;
        /// <summary>
        /// These building options are restored with the player record, not stored per item.
        /// </summary>
        public bool autoWeldEnabled;
        public bool objectFacesPlayer;
        /// <summary>
        /// The _objectRotation argument is stored as objectRotationDelta.
        /// </summary>
        public float objectRotationDelta;

        //Vitals
        public float health;
        public float stamina;
        public float food;
        public float water;
        /// <summary>
        /// Stores the timer until the next vitals check, so the countdown continues from where it
        /// stopped.
        /// </summary>
        public float timeUntilNextVitalsCheck;
        public int tutorialStage;
        public string mostRecentBedGUID;
        public Player_Save(Vector3 _playerPosition, Quaternion _playerRotation, Quaternion _playerCameraRotation, Vector3 _movementVector, int _equipIndex, bool _autoWeldEnabled, bool _objectFacesPlayer, float _objectRotation,float _health, float _stamina, float _food, float _water, float _timeUntilNextVitalsCheck, int _tutorialStage, string _mostRecentBedGUID)
        {
            playerPosition = _playerPosition;
            playerRotation = _playerRotation;
            playerCameraRotation = _playerCameraRotation;
            movementVector = _movementVector;
            equipIndex = _equipIndex;
            autoWeldEnabled = _autoWeldEnabled;
            objectFacesPlayer = _objectFacesPlayer;
            objectRotationDelta = _objectRotation;

            health = _health;
            stamina = _stamina;
            food = _food;
            water = _water;
            timeUntilNextVitalsCheck = _timeUntilNextVitalsCheck;
            tutorialStage = _tutorialStage;
            mostRecentBedGUID = _mostRecentBedGUID;
        }
    }

    /// <summary>
    /// Stores one charge value per battery slot, with the list position as the slot index.
    /// </summary>
    public class BatteryPort_Save
    {
        public List<float> slotCharge = new List<float>();
        public BatteryPort_Save(List<float> _slotCharge)
        {
            // The argument replaces the initializer list instead of being copied into it. The
            // record therefore shares the caller's list, and a null argument leaves the field
            // null.
            slotCharge = _slotCharge;
        }
    }
    /// <summary>
    /// Stores a power line by the GUID of each end object, the node index used on each end, and the
    /// line's own GUID.
    /// </summary>
    public class PowerLine_Save
    {
        public string object1Guid;
        public int object1PowerNodeIndex;
        
        public string object2Guid;
        public int object2PowerNodeIndex;
        
        public string powerlineGuid;
        public PowerLine_Save(string _object1Guid, int _object1PowerNodeIndex, string _object2Guid, int _object2PowerNodeIndex, string _powerlineGuid)
        {
            object1Guid = _object1Guid;
            object1PowerNodeIndex = _object1PowerNodeIndex;
            
            object2Guid = _object2Guid;
            object2PowerNodeIndex = _object2PowerNodeIndex;
         
            powerlineGuid = _powerlineGuid;
        }
    }

    /// <summary>
    /// Stores which slots are occupied, as a list of indexes shared with the caller, along with the
    /// engaged slot index and the current charge.
    /// </summary>
    public class PowerPort_Save
    {
        public List<int> occupiedSlots = new List<int>();
        public int engagedSlotIndex;
        public float currentCharge;
        public PowerPort_Save(List<int> _occupiedSlots, int _engagedSlotIndex, float _currentCharge)
        {            occupiedSlots = _occupiedSlots;
            engagedSlotIndex = _engagedSlotIndex;
            currentCharge = _currentCharge;
        }
    }
    
    /// <summary>
    /// Stores one port on a computer: an integer type code, the owner's GUID, its index on the
    /// owner, and its own GUID.
    /// </summary>
    public class MComputerPort_Save
    {
        public int portType;
        public string ownerGUID;
        public int portIndex;
        public string portGUID;
        public MComputerPort_Save(int _portType, string _ownerGUID, int _portIndex, string _portGUID)
        {
            portType = _portType;
            ownerGUID = _ownerGUID;
            portIndex = _portIndex;
            portGUID = _portGUID;
        }
    }
    /// <summary>
    /// Stores one event by GUID, name and index.
    /// </summary>
    public class MEvent_Save
    {
        public string GUID;
        public string eventName;
        public int eventIndex;
        public MEvent_Save(string _GUID, string _eventName, int _eventIndex)
        {
            GUID = _GUID;
            eventName = _eventName;
            eventIndex = _eventIndex;
        }
    }
    /// <summary>
    /// Stores one function by GUID, name and index, along with whether it was running at save time.
    /// </summary>
    public class MFunction_Save
    {
        public string GUID;
        public string functionName;
        public int  functionIndex;
        public bool isExecuting;
        public MFunction_Save(string _GUID, string _functionName, int _functionIndex, bool _isExecuting)
        {
            GUID = _GUID;
            functionName = _functionName;
            functionIndex = _functionIndex;
            isExecuting = _isExecuting;
        }
    }
    /// <summary>
    /// Stores a link from an upstream GUID to a downstream GUID, with integer codes for the IO and
    /// variable types. Its route is kept in three parallel lists, and entry i of each list
    /// describes anchor i.
    /// </summary>
    public class MLink_Save
    {
        public string GUID;
        public string upstreamGUID;
        public string downstreamGUID;
        public int ioType;
        public int variableType;
        public List<Vector3> anchorOffsets = new List<Vector3>();
        public List<bool> hasAnchorObject = new List<bool>();
        public List<string> anchorObjectGUIDs = new List<string>();
        public MLink_Save(string _GUID, string _upstreamGUID, string _downstreamGUID,int _ioType, int _variableType,  List<Vector3> _anchorOffsets, List<bool> _hasAnchorObject, List<string> _anchorObjectGUIDs)
        {
            GUID = _GUID;  
            upstreamGUID = _upstreamGUID;
            downstreamGUID = _downstreamGUID;
            ioType = _ioType;
            variableType = _variableType;
            // AddRange copies the elements into this record's own lists, so later changes to the
            // caller's lists do not affect it. A null argument throws. The constructor does not
            // check that the three lists have the same length.
            anchorOffsets.AddRange(_anchorOffsets);
            anchorObjectGUIDs.AddRange(_anchorObjectGUIDs);
            hasAnchorObject.AddRange(_hasAnchorObject);
        }
    }
    /// <summary>
    /// Stores a signal in transit by the GUID of the segment it is on and its distance from that
    /// segment's start.
    /// </summary>
    public class MSignal_Save
    {
        public string currentLinkSegmentGUID;
        public float distFromStart;
        public MSignal_Save(string _currentLinkSegmentGUID, float _distFromStart)
        {
            currentLinkSegmentGUID = _currentLinkSegmentGUID;
            distFromStart = _distFromStart;
        }
    }
    /// <summary>
    /// This is the base record for a variable. It holds a GUID, a name, an integer type, the index
    /// of its owning entity, and variableIndex, which keeps the save order. Each subclass adds a
    /// typed value field.
    /// </summary>
    public class MVariable_Base_Save    
    {
        public string GUID;
        public string variableName;
        public int variableType;
        public int ownerEntityIndex;
        public int variableIndex; //for saving order
        public int linkHasPriority; //0 means true
        public MVariable_Base_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex,int _variableIndex,  bool _linkHasPriority)
        {
            GUID = _GUID;
            variableName = _variableName;
            variableType = _variableType;
            ownerEntityIndex = _ownerEntityIndex;
            variableIndex = _variableIndex;

            // The flag is stored as an integer: true becomes 0 and false becomes -1. A reader that
            // compares the value with 0 gets the original bool back.
            if (_linkHasPriority)
            {
                linkHasPriority = 0;
            }
            else
            {
                linkHasPriority = -1;
            }
        }
    }
    public class MVariable_Color_Save : MVariable_Base_Save
    {
        /// <summary>
        /// Stores a colour as an int, the same way IO_Save_DColor does.
        /// </summary>
        public int value;
        public MVariable_Color_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, int _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
    public class MVariable_Conditional_Save : MVariable_Base_Save
    {
        public bool value;
        public MVariable_Conditional_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, bool _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
    public class MVariable_Dynamic_Save : MVariable_Base_Save
    {
        /// <summary>
        /// Stores the dynamic variable's value as a plain int.
        /// </summary>
        public int value;
        public MVariable_Dynamic_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, int _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
    public class MVariable_Number_Save : MVariable_Base_Save
    {
        /// <summary>
        /// This variable stores its number as a double, while IO_Save_DNumber keeps a decimal as
        /// text. The two number records therefore differ in both precision and format.
        /// </summary>
        public double value;
        public MVariable_Number_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, double _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
    public class MVariable_Percentage_Save : MVariable_Base_Save
    {
        /// <summary>
        /// Stores the percentage as an unclamped float.
        /// </summary>
        public float value;
        public MVariable_Percentage_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, float _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
    public class MVariable_Text_Save : MVariable_Base_Save
    {
        /// <summary>
        /// Stores text as given, which includes null.
        /// </summary>
        public string value;
        public MVariable_Text_Save(string _GUID, string _variableName, int _variableType, int _ownerEntityIndex, int _variableIndex, bool _linkHasPriority, string _value) : base(_GUID, _variableName, _variableType, _ownerEntityIndex, _variableIndex, _linkHasPriority) 
        {
            value = _value;
        }
    }
}
