using System;
using System.Data;

namespace Common.GateKeeper.DataSets
{
    /// <summary>
    /// Typed data set of the features that one GateKeeper instance has checked out.
    /// </summary>
    public class DSAllocatedLicenses : DataSet
    {
        public DSAllocatedLicenses()
        {
            AllocatedFeatures = new AllocatedFeaturesDataTable();
            Tables.Add(AllocatedFeatures);
        }

        /// <summary>
        /// One row per checked out feature name.
        /// </summary>
        public AllocatedFeaturesDataTable AllocatedFeatures { get; }

        /// <summary>
        /// Table AllocatedFeatures with the one string column FeatureName; its rows enumerate as
        /// AllocatedFeaturesRow.
        /// </summary>
        public class AllocatedFeaturesDataTable : TypedTableBase<AllocatedFeaturesRow>
        {
            internal AllocatedFeaturesDataTable()
            {
                TableName = "AllocatedFeatures";
                Columns.Add("FeatureName", typeof(string));
            }

            public AllocatedFeaturesRow AddAllocatedFeaturesRow(string featureName)
            {
                var row = (AllocatedFeaturesRow)NewRow();
                row.FeatureName = featureName;
                Rows.Add(row);
                return row;
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new AllocatedFeaturesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(AllocatedFeaturesRow);
            }
        }

        /// <summary>
        /// A row of the AllocatedFeatures table.
        /// </summary>
        public class AllocatedFeaturesRow : DataRow
        {
            internal AllocatedFeaturesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string FeatureName
            {
                get { return (string)this["FeatureName"]; }
                set { this["FeatureName"] = value; }
            }
        }
    }
}
