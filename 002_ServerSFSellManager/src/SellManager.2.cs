/*
 * Computes an item's unit cost for a warehouse from its stored cost records, and declares small
 * private holder types for cash-register state, items, scales and sale rows. For kits, the cost is
 * built from the bill of materials: each component's cost is weighted by its quantity. Items of
 * any other type read their own cost record directly.
 */
using Common.FunctionsHelper;
using DbManager.DbOperatons;
using DbManager.Posware;
using System;
using System.Collections.Generic;
using System.Linq;
using DbCashManager;
using Microsoft.EntityFrameworkCore;

namespace Server.SF_SellManager
{
    public partial class SellManager : ServerFunction
    {
        /// <summary>
        /// Calcola il costo unitario del posware in base al costo del magazzino per articolo e tipo di articolo
        /// </summary>
        /// <param name="db">database in uso</param>
        /// <param name="itemId">codice articolo</param>
        /// <param name="itemType">tipo di articolo</param>
        /// <param name="warehouseId">codice magazzino</param>
        /// <returns>costo dell'articolo</returns>
        static double costoUnitarioPosware(DatabaseEntities db, long itemId, int itemType, long warehouseId)
        {
            // Kit cost is the sum of component cost times quantity. For example, components
            // costing 2.5 (quantity 4) and 1 (quantity 2) give 12.
            if (itemType == DbManager.Enum.ItemEnum.ItemTypes_Kit)
            {
                double costCompositi = 0;

                // The component list is loaded into an array first, and then one cost query runs
                // per component. AsNoTracking reads rows without change tracking.
                var matCompositi = db.BillOfMaterials.AsNoTracking().Where(w => w.ItemId == itemId).Select(s => new { ItemIdMaterials = s.ItemIdMaterials, Quantity = s.Quantity }).ToArray();
                for(int i = 0; i < matCompositi.Length; i++)
                {
                    var obCost = db.ItemsCost.AsNoTracking().FirstOrDefault(w => w.ItemId == matCompositi[i].ItemIdMaterials && w.WarehouseId == warehouseId);
                    double costo = 0;

                    // A component with no cost record in this warehouse, or with no positive cost,
                    // adds 0 to the total.
                    if (obCost != null)
                    {
                        // For components, the average cost is preferred, then the last cost, then
                        // the list cost. This is a different order from the one used for single
                        // items below.
                        if (obCost.AvgCost > 0)
                            costo = obCost.AvgCost;
                        else if (obCost.LastCost > 0)
                            costo = obCost.LastCost;
                        else if (obCost.ListCost != null && obCost.ListCost > 0)
                            costo = obCost.ListCost.Value;
                    }

                    costCompositi += (costo * matCompositi[i].Quantity);
                }


                return costCompositi;
            }

            DbManager.DbOperatons.ItemsCost itemCost = db.ItemsCost.AsNoTracking().FirstOrDefault(w => w.ItemId == itemId && w.WarehouseId == warehouseId);

            // If the item has no cost record in this warehouse, the method returns 0.
            if (itemCost == null)
                return 0;

            // For single items, the last cost is preferred, then the average cost, then the list
            // cost. Only positive values are accepted, so an item whose costs are all zero or
            // negative returns 0.
            if (itemCost.LastCost > 0)
                return itemCost.LastCost;
            else if (itemCost.AvgCost > 0)
                return itemCost.AvgCost;
            else if (itemCost.ListCost != null && itemCost.ListCost > 0)
                return itemCost.ListCost.Value;

            return 0;
        }

        private static readonly TimeSpan _intervalloAvvisiPosware = TimeSpan.FromMinutes(15);

        private sealed class StatoCassaPosware
        {
            public string PrimoGiorno;
            public readonly Dictionary<string, string> UltimoProgressivo = new Dictionary<string, string>();
            public readonly Dictionary<string, HashSet<string>> Importati = new Dictionary<string, HashSet<string>>();
        }

        private sealed class ArticoloPosware
        {
            public long ItemId;
            public string Descrizione;
            public int Moltiplicatore;
            public double CostoUnitario;
        }

        private sealed class BilanciaPosware
        {
            public long ID;
            public int Gruppo;
            public string Maschera;
        }

        private sealed class RigaPosware
        {
            public PoswareRiga Riga;
            public double Sconto;
        }
    }
}
