using System;

namespace LungSegUtil
{
    /// <summary>
    /// Specify that which criterion of entropy is used in the Random Forest training phase
    /// none means not specified,
    /// Gini means that by using the Gini Impurity
    /// Shannon means that by using the Shannon Entropy
    /// EucDistGini means that by using a combination of Gini Impurity and Euclid Distance
    /// Cosine means that by using cosine distance
    /// </summary>
    public enum RFmode
    {
        /// <summary>
        /// As the first member this is 0, so an unassigned RFmode reads as none; reordering
        /// renumbers all members.
        /// </summary>
        none,
        Gini,
        Shannon,
        EucDistGini,
        Cosine,
    };
}
