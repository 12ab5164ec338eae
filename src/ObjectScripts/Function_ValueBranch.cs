/*
 * Routes one of two dynamic input values to an output, depending on which of two select functions
 * was executed last. The three dynamic variables share one specified type. A type change on any of
 * them is pushed to the other two by the Push*Type handlers, and one-shot ignore flags stop the
 * echoed change from being pushed back. LateUpdate copies the selected input to the output every
 * frame, while executing a select function writes and pushes the output at once. Only the
 * selection index is saved.
 */
using System;
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class Function_ValueBranch : VirtualObject
    {
        private MVariable_Dynamic val1;
        private SelectBranch selectVal1;
        private MVariable_Dynamic val2;
        private SelectBranch selectVal2;
        private MVariable_Dynamic resultVal;

        /// <summary>
        /// 0 selects input value 1, and any other value selects input value 2, because every check
        /// tests only for 0.
        /// </summary>
        private int selectedVar;

        /// <summary>
        /// Each flag is set just before this class changes that variable's type. If the change
        /// raises the variable's specifiedTypeChanged, the matching handler clears the flag and
        /// returns instead of pushing the type around again.
        /// </summary>
        private bool ignoreNext_PushVal1;
        private bool ignoreNext_PushVal2;
        private bool ignoreNext_PushResult;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void SetupFunctionality(bool functional)
        {
            base.SetupFunctionality(functional);

            val1 = new MVariable_Dynamic();
            val1.SetupVariable("Input value 1", "The first value that can be chosen.", this, null, true, false, true);
            val1.specifiedTypeChanged += PushVal1Type;
            entityOrder.Add(val1, 0);

            selectVal1 = new SelectBranch();
            selectVal1.SetupFunction("Select input value 1", "Executing this will cause input value 1 to be outputted.", this);
            // branchToSet is the index this function writes into selectedVar when executed; the
            // select function for input 2 uses 1.
            selectVal1.branchToSet = 0;
            entityOrder.Add(selectVal1, 1);

            val2 = new MVariable_Dynamic();
            val2.SetupVariable("Input value 2", "The second value that can be chosen.", this, null, true, false, true);
            val2.specifiedTypeChanged += PushVal2Type;
            entityOrder.Add(val2, 2);

            selectVal2 = new SelectBranch();
            selectVal2.SetupFunction("Select input value 2", "Executing this will cause input value 2 to be outputted.", this);
            selectVal2.branchToSet = 1;
            entityOrder.Add(selectVal2, 3);

            resultVal = new MVariable_Dynamic();
            resultVal.SetupVariable("Output value", "This will be equal to input value 1 or 2 depending on which 'select value' function was executed last.", this, null, false, true, true);
            resultVal.specifiedTypeChanged += PushResultType;
            entityOrder.Add(resultVal, 4);
        }

        protected void PushVal1Type()
        {
            if (ignoreNext_PushVal1)
            {
                ignoreNext_PushVal1 = false;
                return;
            }

            // val1's new type is copied to val2 and to the output. Each flag is raised first, so
            // those variables' own handlers do not push the type back.
            ignoreNext_PushVal2 = true;
            val2.SetSpecifiedType(val1.specifiedVariableType);
            ignoreNext_PushResult = true;
            resultVal.SetSpecifiedType(val1.specifiedVariableType);
        }

        protected void PushVal2Type()
        {
            if (ignoreNext_PushVal2)
            {
                ignoreNext_PushVal2 = false;
                return;
            }

            ignoreNext_PushVal1 = true;
            val1.SetSpecifiedType(val2.specifiedVariableType);
            ignoreNext_PushResult = true;
            resultVal.SetSpecifiedType(val2.specifiedVariableType);
        }

        protected void PushResultType()
        {
            if (ignoreNext_PushResult)
            {
                ignoreNext_PushResult = false;
                return;
            }

            ignoreNext_PushVal1 = true;
            // A type chosen on the output side is pushed back to both inputs, so all three
            // variables stay in agreement.
            val1.SetSpecifiedType(resultVal.specifiedVariableType);
            ignoreNext_PushVal2 = true;
            val2.SetSpecifiedType(resultVal.specifiedVariableType);
        }

        protected virtual void LateUpdate()
        {
            // Running in LateUpdate means the output reflects the inputs after this frame's Update
            // calls. The lights show which branch is live.
            if (selectedVar == 0)
            {
                resultVal.SetValue(val1.GetValue(), false);
                selectVal1.SetLightOn(true);
                selectVal2.SetLightOn(false);
            }
            else
            {
                resultVal.SetValue(val2.GetValue(), false);
                selectVal1.SetLightOn(false);
                selectVal2.SetLightOn(true);
            }
        }

        public void SetSelectedVar(int var)
        {
            selectedVar = var;
            if (var == 0)
            {
                // Pushing the chosen input's type again realigns the other two variables with the
                // branch now in use.
                PushVal1Type();
            }
            else
            {
                PushVal2Type();
            }
        }

        public override void GenerateSaveFiles()
        {
            // The save holds only the type name, GUID, grid position and selection index.
            Function_ValueBranch_Save save = new Function_ValueBranch_Save(GetType().Name, GUID.ToString(), gridPosition, selectedVar);
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            // base.Load is called first, whether or not this class's own parse later succeeds.
            base.Load(loadedString, pathToObjectFolder);

            Function_ValueBranch_Save save = null;

            try
            {
                save = JsonUtility.FromJson<Function_ValueBranch_Save>(loadedString);
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
                // If the parse fails, the selection keeps its existing value, which is 0 on a new
                // object.
                return;
            }

            SetSelectedVar(save.selectedVar);
        }

        public class SelectBranch : MFunction
        {
            public int branchToSet;
            private Function_ValueBranch owner_Func;

            public override void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerVirtualObject)
            {
                base.SetupFunction(_functionName, _functionDesc, _ownerVirtualObject);
                owner_Func = (Function_ValueBranch)_ownerVirtualObject;
            }

            public override void Execute_Internal()
            {
                base.Execute_Internal();

                // The output is written and pushed downstream immediately rather than at the next
                // LateUpdate. Connected entities therefore see the new branch before FunctionDone
                // reports completion.
                owner_Func.SetSelectedVar(branchToSet);
                owner_Func.resultVal.SetValue(owner_Func.selectedVar == 0 ? owner_Func.val1.GetValue() : owner_Func.val2.GetValue(), false);
                owner_Func.resultVal.PushValueDownstream();
                FunctionDone();
            }
        }
    }
}
