/*
 * Holds a training set as a list of integer labels and a list of double feature vectors, marked
 * Serializable so it can be saved in binary form.
 */
using System;
using System.Collections.Generic;

namespace LungSegUtil
{
    [Serializable]
    public class TrainingSet
    {
        /// <summary>
        /// Initialise arrays.
        /// </summary>
        public TrainingSet()
        {
        }

        /// <summary>
        /// Service constructor
        /// </summary>        
        public TrainingSet(List<int> labels, List<double[]> features)
        {
            // The given lists are kept as passed, not copied, so later changes by the caller show
            // here.
            this.features = features;
            this.labels   = labels;
        }

        public List<double[]> features = new List<double[]>();
        public List<int>      labels   = new List<int>();
    }
}
