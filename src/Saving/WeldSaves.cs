using System;
using UnityEngine;

namespace Game.Saving
{
    /// <summary>
    /// A weld between two placeable objects. An empty path means the weld is on the object's root;
    /// otherwise it is the path to the welded sub-object below it.
    /// </summary>
    [Serializable]
    public class ObjectWeld_Save
    {
        public string weldGUID;
        public string object1GUID;
        public string pathToObj1WeldObj;
        public Vector3 obj1WeldPos;
        public string object2GUID;
        public string pathToObj2WeldObj;
        public Vector3 obj1WeldRot;

        public ObjectWeld_Save(string _weldGUID, string _object1GUID, string _pathToObj1WeldObj, Vector3 _obj1WeldPos, string _object2GUID, string _pathToObj2WeldObj, Vector3 _obj1WeldRot)
        {
            weldGUID = _weldGUID;
            object1GUID = _object1GUID;
            pathToObj1WeldObj = _pathToObj1WeldObj;
            obj1WeldPos = _obj1WeldPos;
            object2GUID = _object2GUID;
            pathToObj2WeldObj = _pathToObj2WeldObj;
            obj1WeldRot = _obj1WeldRot;
        }
    }

    /// <summary>
    /// A weld of one placeable object to the world.
    /// </summary>
    [Serializable]
    public class AnchorWeld_Save
    {
        public string weldGUID;
        public string object1GUID;
        public string pathToObj1WeldObj;
        public Vector3 obj1WeldPos;
        public Vector3 obj1WeldRot;

        public AnchorWeld_Save(string _weldGUID, string _object1GUID, string _pathToObj1WeldObj, Vector3 _obj1WeldPos, Vector3 _obj1WeldRot)
        {
            weldGUID = _weldGUID;
            object1GUID = _object1GUID;
            pathToObj1WeldObj = _pathToObj1WeldObj;
            obj1WeldPos = _obj1WeldPos;
            obj1WeldRot = _obj1WeldRot;
        }
    }
}
