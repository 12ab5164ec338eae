/*
 * Component that lets a link visual point back to the function, event, variable or computer port
 * it belongs to.
 */
using Game.Utilities;
using UnityEngine;

namespace Game.Programming {
    public class ProgrammingVisualsLink : MonoBehaviour {
        public MFunction linkedFunction;
        public MEvent linkedEvent;
        public MVariableBase linkedVariable;
        public MComputerPort linkedComputerPort;
    }
}
