/*
 * Works out how power is shared across one connected network of power objects. CalculateNetwork
 * first gathers every object reachable from a start object through conducting nodes and their
 * lines, and points each of them at this network. It then sorts them by whether they are active,
 * by production and consumption mode, and by priority. Static production sets the base supply,
 * dynamic sources fill only the shortfall against static demand, and consumers are then served in
 * priority order: all static tiers first, then the dynamic tiers. Inactive objects are handled
 * last, from a separate leftover figure.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace Game.Power
{
    public class PowerNetwork
    {
        /// <summary>
        /// Running supply: static production plus the dynamic production drawn in, minus what
        /// active consumers take. After CalculateNetwork it holds whatever active consumers left.
        /// </summary>
        public float powerSupply;

        /// <summary>
        /// Sum of pConsumption over active static-mode consumers only. Dynamic consumers are never
        /// counted, so dynamic sources are not drawn on to cover them.
        /// </summary>
        public float powerDemand;

        public void CalculateNetwork(PowerObject startObject)
        {
            // A fresh list starts the walk, so nothing from an earlier call carries over.
            List<PowerObject> connectedObjs = GetConnectedPowerObjects(startObject, new List<PowerObject>());

            List<PowerObject> dynamicSourcesHighPriority = new List<PowerObject>();
            List<PowerObject> dynamicSourcesNormalPriority = new List<PowerObject>();
            List<PowerObject> dynamicSourcesLowPriority = new List<PowerObject>();

            List<PowerObject> dynamicConsumersHighPriority = new List<PowerObject>();
            List<PowerObject> dynamicConsumersNormalPriority = new List<PowerObject>();
            List<PowerObject> dynamicConsumersLowPriority = new List<PowerObject>();

            List<PowerObject> staticConsumersHighPriority = new List<PowerObject>();
            List<PowerObject> staticConsumersNormalPriority = new List<PowerObject>();
            List<PowerObject> staticConsumersLowPriority = new List<PowerObject>();

            List<PowerObject> toggledObjs = new List<PowerObject>();

            List<PowerObject> toggledDynamicConsumersHighPriority = new List<PowerObject>();
            List<PowerObject> toggledDynamicConsumersNormalPriority = new List<PowerObject>();
            List<PowerObject> toggledDynamicConsumersLowPriority = new List<PowerObject>();

            // Both totals are reset on every call and rebuilt from the current objects.
            powerSupply = 0f;

            powerDemand = 0f;

            for (int i = 0; i < connectedObjs.Count; i++)
            {
                connectedObjs[i].network = this;

                switch (connectedObjs[i].isActive)
                {
                    case false:

                        {
                            // Every inactive object lands here whatever its modes are; the three
                            // lists below split the same objects by priority.
                            toggledObjs.Add(connectedObjs[i]);

                            if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.High)
                                toggledDynamicConsumersHighPriority.Add(connectedObjs[i]);
                            if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Normal)
                                toggledDynamicConsumersNormalPriority.Add(connectedObjs[i]);
                            if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Low)
                                toggledDynamicConsumersLowPriority.Add(connectedObjs[i]);
                        }

                        break;

                    case true:

                        {
                            // An active object goes through both switches, so one that both
                            // produces and consumes is counted on each side independently.
                            switch (connectedObjs[i].pProductionMode)
                            {
                                case Power.PowerProductionMode.Static:

                                    {
                                        powerSupply += connectedObjs[i].pProduction;
                                    }

                                    break;

                                // Dynamic sources are only queued here; how much each one supplies
                                // depends on the shortfall, which is known only after all objects
                                // are sorted.
                                case Power.PowerProductionMode.Dynamic:

                                    {
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.High)
                                            dynamicSourcesHighPriority.Add(connectedObjs[i]);
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Normal)
                                            dynamicSourcesNormalPriority.Add(connectedObjs[i]);
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Low)
                                            dynamicSourcesLowPriority.Add(connectedObjs[i]);
                                    }

                                    break;
                            }

                            switch (connectedObjs[i].pConsumptionMode)
                            {
                                case Power.PowerConsumptionMode.Static:

                                    {
                                        powerDemand += connectedObjs[i].pConsumption;

                                        switch (connectedObjs[i].pPriorityMode)
                                        {
                                            case Power.ConsumptionPriorityMode.Low:

                                                {
                                                    staticConsumersLowPriority.Add(connectedObjs[i]);
                                                }

                                                break;

                                            case Power.ConsumptionPriorityMode.Normal:

                                                {
                                                    staticConsumersNormalPriority.Add(connectedObjs[i]);
                                                }

                                                break;

                                            case Power.ConsumptionPriorityMode.High:

                                                {
                                                    staticConsumersHighPriority.Add(connectedObjs[i]);
                                                }

                                                break;
                                        }
                                    }

                                    break;

                                case Power.PowerConsumptionMode.Dynamic:

                                    {
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.High)
                                            dynamicConsumersHighPriority.Add(connectedObjs[i]);
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Normal)
                                            dynamicConsumersNormalPriority.Add(connectedObjs[i]);
                                        if (connectedObjs[i].pPriorityMode == Power.ConsumptionPriorityMode.Low)
                                            dynamicConsumersLowPriority.Add(connectedObjs[i]);
                                    }

                                    break;
                            }
                        }

                        break;
                }
            }

            float powerSpent = 0f;

            float totalDynamicPowerSupply = 0f;

            // Sources are drawn in priority order until supply meets static demand. Example:
            // static supply 10, demand 25, a high source of 8 and a normal source of 20. The gap
            // of 15 takes all 8 (supply 18), the normal source covers the remaining 7 (supply 25),
            // and powerSpent ends at 15.
            for (int i = 0; i < dynamicSourcesHighPriority.Count; i++)
            {
                // Sources without positive production are skipped, and no SetUtilizedProduction
                // call is made for them.
                if (dynamicSourcesHighPriority[i].pProduction > 0f)
                {
                    // Once the gap is closed, every later source in any tier is told it supplies
                    // 0.
                    if (powerSupply - powerDemand < 0f)
                    {
                        float powerUsed = Mathf.Min(Mathf.Abs( powerSupply - powerDemand ), dynamicSourcesHighPriority[i].pProduction);

                        powerSpent += powerUsed;

                        powerSupply += powerUsed;

                        dynamicSourcesHighPriority[i].SetUtilizedProduction(powerUsed);
                    }

                    else
                        dynamicSourcesHighPriority[i].SetUtilizedProduction(0f);
                }
            }

            // Same filling rule as the high tier, continuing from whatever gap remains.
            for (int i = 0; i < dynamicSourcesNormalPriority.Count; i++)
            {
                if (dynamicSourcesNormalPriority[i].pProduction > 0f)
                {
                    if (powerSupply - powerDemand < 0f)
                    {
                        float powerUsed = Mathf.Min(Mathf.Abs(powerSupply - powerDemand), dynamicSourcesNormalPriority[i].pProduction);

                        powerSpent += powerUsed;

                        powerSupply += powerUsed;

                        dynamicSourcesNormalPriority[i].SetUtilizedProduction(powerUsed);
                    }

                    else
                        dynamicSourcesNormalPriority[i].SetUtilizedProduction(0f);
                }
            }

            for (int i = 0; i < dynamicSourcesLowPriority.Count; i++)
            {
                if (dynamicSourcesLowPriority[i].pProduction > 0f)
                {
                    if (powerSupply - powerDemand < 0f)
                    {
                        float powerUsed = Mathf.Min(Mathf.Abs(powerSupply - powerDemand), dynamicSourcesLowPriority[i].pProduction);

                        powerSpent += powerUsed;

                        powerSupply += powerUsed;

                        dynamicSourcesLowPriority[i].SetUtilizedProduction(powerUsed);
                    }

                    else
                        dynamicSourcesLowPriority[i].SetUtilizedProduction(0f);
                }
            }

            // Adds up the full positive production of all dynamic sources, whether or not any of
            // it was drawn in above.
            for (int i = 0; i < dynamicSourcesHighPriority.Count; i++)
            {
                if (dynamicSourcesHighPriority[i].pProduction > 0f)
                    totalDynamicPowerSupply += dynamicSourcesHighPriority[i].pProduction;
            }

            for (int i = 0; i < dynamicSourcesNormalPriority.Count; i++)
            {
                if (dynamicSourcesNormalPriority[i].pProduction > 0f)
                    totalDynamicPowerSupply += dynamicSourcesNormalPriority[i].pProduction;
            }

            for (int i = 0; i < dynamicSourcesLowPriority.Count; i++)
            {
                if (dynamicSourcesLowPriority[i].pProduction > 0f)
                    totalDynamicPowerSupply += dynamicSourcesLowPriority[i].pProduction;
            }

            // Static consumers are served before any dynamic consumer, each tier in list order.
            for (int i = 0; i < staticConsumersHighPriority.Count; i++)
            {
                // When supply is exhausted, this consumer and the remaining ones in later tiers
                // are set to 0.
                if (powerSupply <= 0f)
                    staticConsumersHighPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, staticConsumersHighPriority[i].pConsumption);

                    // A static consumer is powered in full or not at all. One that can't be fully
                    // met gets none and is skipped. Cheaper consumers after it may still be served.
                    if (powerUsed < staticConsumersHighPriority[i].pConsumption)
                    {
                        staticConsumersHighPriority[i].SetProvidedPower(0f);
                        continue;
                    }

                    staticConsumersHighPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Normal-priority static consumers use whatever the high tier left. Example: supply 6
            // and consumers wanting 8 then 5. The first gets 0 and is skipped, the second gets 5,
            // and 1 is left.
            for (int i = 0; i < staticConsumersNormalPriority.Count; i++)
            {
                if (powerSupply <= 0f)
                    staticConsumersNormalPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, staticConsumersNormalPriority[i].pConsumption);

                    if (powerUsed < staticConsumersNormalPriority[i].pConsumption)
                    {
                        staticConsumersNormalPriority[i].SetProvidedPower(0f);
                        continue;
                    }

                    staticConsumersNormalPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Low-priority static consumers get whatever both higher tiers left, under the same
            // full-or-nothing rule.
            for (int i = 0; i < staticConsumersLowPriority.Count; i++)
            {
                if (powerSupply <= 0f)
                    staticConsumersLowPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, staticConsumersLowPriority[i].pConsumption);

                    if (powerUsed < staticConsumersLowPriority[i].pConsumption)
                    {
                        staticConsumersLowPriority[i].SetProvidedPower(0f);
                        continue;
                    }

                    staticConsumersLowPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Dynamic consumers accept a partial share. With supply 3, one wanting 5 gets 3, and
            // every consumer after it in any dynamic tier gets 0.
            for (int i = 0; i < dynamicConsumersHighPriority.Count; i++)
            {
                if (powerSupply <= 0f)
                    dynamicConsumersHighPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, dynamicConsumersHighPriority[i].pConsumption);

                    dynamicConsumersHighPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Continues from what the high dynamic tier left.
            for (int i = 0; i < dynamicConsumersNormalPriority.Count; i++)
            {
                if (powerSupply <= 0f)
                    dynamicConsumersNormalPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, dynamicConsumersNormalPriority[i].pConsumption);

                    dynamicConsumersNormalPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Last tier for active consumers; powerSupply afterwards holds what all of them left.
            for (int i = 0; i < dynamicConsumersLowPriority.Count; i++)
            {
                if (powerSupply <= 0f)
                    dynamicConsumersLowPriority[i].SetProvidedPower(0f);

                else
                {
                    float powerUsed = Mathf.Min(powerSupply, dynamicConsumersLowPriority[i].pConsumption);

                    dynamicConsumersLowPriority[i].SetProvidedPower(powerUsed);

                    powerSupply -= powerUsed;
                }
            }

            // Leftover for inactive objects. Subtracting powerSpent removes the dynamic power that
            // was drawn in, then the full dynamic output is added back. Example: static 10, drawn
            // 15, consumers took 25, total dynamic 28 gives (0 - 15) + 28 = 13.
            float powerSupplyLeftOver = ((powerSupply - powerSpent) + totalDynamicPowerSupply);

            // Inactive objects with a non-static production mode add their production to the
            // leftover, while inactive static producers add nothing.
            for (int i = 0; i < toggledObjs.Count; i++)
            {
                if (toggledObjs[i].pProductionMode != Power.PowerProductionMode.Static)
                {
                    powerSupplyLeftOver += toggledObjs[i].pProduction;
                }
            }

            // Only inactive objects with Static consumption mode are served here, each taking up
            // to its pConsumption from the leftover in priority order. Other modes in these lists
            // get no SetProvidedPower call.
            for (int i = 0; i < toggledDynamicConsumersHighPriority.Count; i++)
            {
                switch (toggledDynamicConsumersHighPriority[i].pConsumptionMode)
                {
                    case Power.PowerConsumptionMode.Static:

                        {
                            float powerConsumed = Mathf.Min(powerSupplyLeftOver, toggledDynamicConsumersHighPriority[i].pConsumption);

                            toggledDynamicConsumersHighPriority[i].SetProvidedPower(powerConsumed);

                            powerSupplyLeftOver -= powerConsumed;
                        }

                        break;
                }
            }

            // Normal priority continues from what the inactive high tier left.
            for (int i = 0; i < toggledDynamicConsumersNormalPriority.Count; i++)
            {
                switch (toggledDynamicConsumersNormalPriority[i].pConsumptionMode)
                {
                    case Power.PowerConsumptionMode.Static:

                        {
                            float powerConsumed = Mathf.Min(powerSupplyLeftOver, toggledDynamicConsumersNormalPriority[i].pConsumption);

                            toggledDynamicConsumersNormalPriority[i].SetProvidedPower(powerConsumed);

                            powerSupplyLeftOver -= powerConsumed;
                        }

                        break;
                }
            }

            // Low priority takes whatever both higher inactive tiers left.
            for (int i = 0; i < toggledDynamicConsumersLowPriority.Count; i++)
            {
                switch (toggledDynamicConsumersLowPriority[i].pConsumptionMode)
                {
                    case Power.PowerConsumptionMode.Static:

                        {
                            float powerConsumed = Mathf.Min(powerSupplyLeftOver, toggledDynamicConsumersLowPriority[i].pConsumption);

                            toggledDynamicConsumersLowPriority[i].SetProvidedPower(powerConsumed);

                            powerSupplyLeftOver -= powerConsumed;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Depth-first walk that appends into connectedObjs and returns that same list instance, so
        /// a caller passes a new list to start a walk.
        /// </summary>
        public List<PowerObject> GetConnectedPowerObjects(PowerObject obj, List<PowerObject> connectedObjs)
        {
            // The object itself is always included, even when its nodes don't conduct; conduction
            // only decides whether the walk continues past it.
            if (connectedObjs.Contains(obj) == false)
            {
                connectedObjs.Add(obj);
            }

            // Checking Contains before recursing keeps the walk from looping around cycles of
            // lines.
            if (obj.pPowerNode != null && obj.pPowerNode.pConductsPower == true)
            {
                for (int i = 0; i < obj.pPowerNode.powerLines.Count; i++)
                {
                    if (connectedObjs.Contains(obj.pPowerNode.powerLines[i].GetOtherNode(obj.pPowerNode).pPowerObj) == false)
                    {
                        List<PowerObject> nodeObjs = GetConnectedPowerObjects(obj.pPowerNode.powerLines[i].GetOtherNode(obj.pPowerNode).pPowerObj, connectedObjs);

                        // The recursion appended into this same list, so the merge only adds
                        // entries not already present.
                        for (int o = 0; o < nodeObjs.Count; o++)
                        {
                            if (connectedObjs.Contains(nodeObjs[o]) == false)
                            {
                                connectedObjs.Add(nodeObjs[o]);
                            }
                        }
                    }
                }
            }

            // The secondary node is walked the same way, so an object with two nodes links the
            // lines of both.
            if (obj.pSecondaryPowerNode != null && obj.pSecondaryPowerNode.pConductsPower == true)
            {
                for (int i = 0; i < obj.pSecondaryPowerNode.powerLines.Count; i++)
                {
                    if (connectedObjs.Contains(obj.pSecondaryPowerNode.powerLines[i].GetOtherNode(obj.pSecondaryPowerNode).pPowerObj) == false)
                    {
                        List<PowerObject> nodeObjs = GetConnectedPowerObjects(obj.pSecondaryPowerNode.powerLines[i].GetOtherNode(obj.pSecondaryPowerNode).pPowerObj, connectedObjs);

                        for (int o = 0; o < nodeObjs.Count; o++)
                        {
                            if (connectedObjs.Contains(nodeObjs[o]) == false)
                            {
                                connectedObjs.Add(nodeObjs[o]);
                            }
                        }
                    }
                }
            }

            // The result holds each reachable object once, with the starting object first.
            return connectedObjs;
        }
    }
}
