/*
 * A spray instruction with its recipe, dosage and creation date, holding per-block applications
 * that may name equipment and an operator.
 */
using System;
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class OpenSprayInstruction
    {
        public long Id { get; set; }
        public string Description { get; set; } = "";
        public string ChemicalRecipeName { get; set; }
        public double DosageLHa { get; set; }
        public DateTime DateCreated { get; set; }
        public List<OpenSprayApplication> Applications { get; set; } = new();
    }

    public class OpenSprayApplication
    {
        public long Id { get; set; }
        /// <summary>
        /// BlockId is a string here, while FarmSyncBlockShape carries both a string ID and a
        /// numeric BlockId.
        /// </summary>
        public string BlockId { get; set; }
        public string BlockDescription { get; set; }
        public double BlockSizeHA { get; set; }
        public double Amount { get; set; }
        /// <summary>
        /// Equipment and operator ids are nullable, so an application can exist without either
        /// assigned.
        /// </summary>
        public long? EquipmentId { get; set; }
        public string EquipmentName { get; set; }
        public long? OperatorId { get; set; }
        public string OperatorName { get; set; }
        public DateTime? DateCompleted { get; set; }
    }
}
