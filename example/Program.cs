/*
 * Builds a synthetic two-feature, three-class training set, writes it to a compressed file in the
 * temp directory, reads it back and trains a random forest on the reloaded copy, printing the
 * out-of-bag score. It then classifies three probe vectors with the trained forest, saves that
 * forest as gzipped XML, reloads it and classifies the same vectors again, so the two printouts
 * should match.
 */
using System;
using System.IO;
using LungSegUtil;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // two features, three classes around (0,0), (5,0) and (0,5)
            Random rnd = new Random(1);
            double[][] centres = { new double[] { 0, 0 }, new double[] { 5, 0 }, new double[] { 0, 5 } };
            TrainingSet set = new TrainingSet();
            for (int i = 0; i < 60; i++)
            {
                // Labels cycle 0, 1, 2, so the 60 samples give 20 per class, and the same i % 3
                // picks the matching centre below.
                set.labels.Add(i % 3);
                // NextDouble lies in [0, 1), so each point falls in a unit square above and to the
                // right of its centre; class 1, for example, spans [5, 6) by [0, 1).
                set.features.Add(new double[] { centres[i % 3][0] + rnd.NextDouble(), centres[i % 3][1] + rnd.NextDouble() });
            }

            string setPath = Path.Combine(Path.GetTempPath(), "LungSegUtilExample.trainingset.gz");
            set.Save(setPath);
            TrainingSet reloaded = setPath.Load<TrainingSet>();

            RandomForest forest = new RandomForest();
            double[,] confusion, oobLabels;
            double score = forest.buildForestParallel(reloaded.features, reloaded.labels, 20, true, 0, 0, null, out confusion, out oobLabels);
            Console.WriteLine("out-of-bag score: {0:0.00}", score);

            // Each vector is a centre shifted by 0.5, the middle of its class's square, so the
            // expected classes are 0, 1 and 2 in order.
            double[][] vectors = { new double[] { 0.5, 0.5 }, new double[] { 5.5, 0.5 }, new double[] { 0.5, 5.5 } };
            print("trained", forest, vectors);

            string forestPath = Path.Combine(Path.GetTempPath(), "LungSegUtilExample.forest.xml.gz");
            forest.saveXmlForest(forestPath);
            print("reloaded", RandomForest.readXmlForest(forestPath), vectors);
        }

        /// <summary>
        /// Classifies each vector with the given forest and prints the winning class and every
        /// class probability to two decimals.
        /// </summary>
        private static void print(string title, RandomForest forest, double[][] vectors)
        {
            foreach (double[] vector in vectors)
            {
                double[] classProbs;
                int category = forest.classify(vector, out classProbs);
                Console.WriteLine("{0}: ({1}) -> class {2}, probabilities {3}", title, string.Join(", ", vector), category, string.Join(" ", Array.ConvertAll(classProbs, p => p.ToString("0.00"))));
            }
        }
    }
}
