/*
 * xUnit tests drive RandomForest through training, classification and persistence on small
 * synthetic data. makeSet jitters three axis-aligned probe vectors with a fixed seed, so each test
 * sees the same data, and the probes themselves serve as known answers that classifyProbes expects
 * to come back as 0, 1, 2. Files go to uniquely named paths in the temp directory from tempFile
 * and are deleted once read. The last tests cover compressed save and load of TrainingSet, where
 * the Counted class records whether a refused binary type was ever built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using LungSegUtil;
using Xunit;

namespace LungSegUtil.Tests
{
    public class RandomForestTests
    {
        // three well separated classes, each along its own axis, so that both distance and direction tell them apart
        private static readonly double[][] probes = { new double[] { 10, 0, 0, 1 }, new double[] { 0, 10, 0, 1 }, new double[] { 0, 0, 10, 1 } };

        /// <summary>
        /// Labels cycle 0, 1, 2, so perClass 15 gives 45 samples with 15 per class. Each coordinate
        /// moves by a value in [-0.5, 0.5), which keeps the classes far apart and the fourth
        /// feature near 1.
        /// </summary>
        private static TrainingSet makeSet(int perClass)
        {
            Random rnd = new Random(7);
            TrainingSet set = new TrainingSet();
            for (int i = 0; i < perClass * probes.Length; i++)
            {
                int label = i % probes.Length;
                set.labels.Add(label);
                set.features.Add(probes[label].Select(v => v + rnd.NextDouble() - 0.5).ToArray());
            }
            return set;
        }

        private static int[] classifyProbes(RandomForest forest)
        {
            return probes.Select(p => forest.classify(p)).ToArray();
        }

        private static string tempFile(string ending)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call yields a fresh name
            // and tests never share a file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ending);
        }

        [Fact]
        public void BuildForestSequentialAndConstructorTrainTheForest()
        {
            TrainingSet set = makeSet(15);
            RandomForest forest = new RandomForest();
            // The same data trains one forest through buildForest and another through the
            // constructor, and both must return the probes' own classes.
            double oobRatio = forest.buildForest(set.features, set.labels, 15, true, 0, 0);
            Assert.True(oobRatio > 0.9, "out-of-bag ratio " + oobRatio);
            Assert.Equal(new[] { 0, 1, 2 }, classifyProbes(forest));

            RandomForest built = new RandomForest(set.features, set.labels, 15);
            Assert.Equal(3, built.nrOfCategories);
            Assert.Equal(new[] { 0, 1, 2 }, classifyProbes(built));
        }

        [Fact]
        public void BuildForestParallelHandsOutConfusionMatrixAndLabels()
        {
            TrainingSet set = makeSet(15);
            RandomForest forest = new RandomForest();
            double[,] confusion, labels;
            double score = forest.buildForestParallel(set.features, set.labels, 15, true, 0, 0, new double[] { 0.5, 0.6, 0.7 }, out confusion, out labels);
            Assert.True(score > 0.9, "out-of-bag score " + score);
            Assert.Equal(new[] { 3, 3 }, new[] { confusion.GetLength(0), confusion.GetLength(1) });
            // The cells summing to the sample count shows that each sample is counted exactly
            // once.
            Assert.Equal(set.labels.Count, confusion.Cast<double>().Sum());
            for (int c = 0; c < 3; c++)
            {
                // At least 13 of each class's 15 samples must land on the diagonal.
                Assert.True(confusion[c, c] >= 13, "class " + c + " right " + confusion[c, c]);
            }
            Assert.Equal(new[] { set.labels.Count, 2 }, new[] { labels.GetLength(0), labels.GetLength(1) });
            // Column 0 is read as a label to compare with the true one, and column 1 must lie in
            // [0, 1].
            int agreeing = Enumerable.Range(0, set.labels.Count).Count(i => labels[i, 0] == set.labels[i] && labels[i, 1] >= 0 && labels[i, 1] <= 1);
            // The score times the sample count must equal the agreeing rows to six decimals; with
            // 45 samples, a score of 43/45 means 43 rows agree.
            Assert.Equal(score * set.labels.Count, agreeing, 6);
        }

        [Fact]
        public void ClassifyAndClassifyParallelGiveClassAndProbabilities()
        {
            TrainingSet set = makeSet(15);
            RandomForest forest = new RandomForest();
            forest.buildForest(set.features, set.labels, 15, true, 0, 0);
            for (int c = 0; c < probes.Length; c++)
            {
                double[] probs, parallelProbs;
                Assert.Equal(c, forest.classify(probes[c], out probs));
                Assert.Equal(c, forest.classifyParallel(probes[c], out parallelProbs));
                Assert.Equal(c, forest.classifyParallel(probes[c]));
                // Array equality compares doubles exactly, so the sequential and parallel paths
                // must give identical probabilities, not merely close ones.
                Assert.Equal(probs, parallelProbs);
                Assert.Equal(1.0, probs.Sum(), 9);
                // The probe's own class must hold the largest probability, while ties with another
                // class are still allowed.
                Assert.Equal(probs.Max(), probs[c]);
            }
        }

        [Theory]
        [InlineData(RFmode.Gini)]
        [InlineData(RFmode.Shannon)]
        [InlineData(RFmode.Cosine)]
        [InlineData(RFmode.EucDistGini)]
        public void EachSplitCriterionTrainsClassifiesAndSurvivesXmlGz(RFmode mode)
        {
            // Forty per class gives 120 samples, so every split criterion has enough data to pass
            // the 0.9 out-of-bag bar.
            TrainingSet set = makeSet(40);
            RandomForest forest = new RandomForest { rfMode = mode };
            double oobRatio = forest.buildForest(set.features, set.labels, 15, true, 0, 0);
            Assert.True(oobRatio > 0.9, "sequential out-of-bag ratio " + oobRatio);
            double[,] confusion, labels;
            double score = forest.buildForestParallel(set.features, set.labels, 15, true, 0, 0, null, out confusion, out labels);
            Assert.True(score > 0.9, "parallel out-of-bag score " + score);
            Assert.Equal(new[] { 0, 1, 2 }, classifyProbes(forest));

            string path = tempFile(".xml.gz");
            forest.saveXmlForest(path);
            RandomForest loaded = RandomForest.readXmlForest(path);
            // The same file is also loaded into the saved form to read statistics such as
            // meanNodesPerTree.
            RandomForest.ForestForSaving saved = path.Load<RandomForest.ForestForSaving>();
            File.Delete(path);
            Assert.Equal(mode, loaded.rfMode);
            Assert.Equal(new[] { 0, 1, 2 }, classifyProbes(loaded));
            // a node whose samples share one category is a leaf, so trees on these well separated classes stay small
            Assert.True(saved.meanNodesPerTree < 20, "nodes per tree " + saved.meanNodesPerTree);
        }

        [Fact]
        public void ShannonSplitWeighsTheChildEntropiesByTheirSize()
        {
            // one feature, categories 0, 1 and 0 in blocks of ten: only a split between two blocks lowers the entropy
            TrainingSet set = new TrainingSet();
            // Features 1 to 10 are class 0, 11 to 20 class 1 and 21 to 30 class 0 again.
            for (int i = 1; i <= 30; i++)
            {
                set.features.Add(new double[] { i });
                set.labels.Add((i > 10 && i <= 20) ? 1 : 0);
            }
            RandomForest forest = new RandomForest { rfMode = RFmode.Shannon };
            forest.buildForest(set.features, set.labels, 1, true, 1, 0);
            string path = tempFile(".xml.gz");
            forest.saveXmlForest(path);
            RandomForest.NodeWithIdxPtrs root = path.Load<RandomForest.ForestForSaving>().trees[0].idxNodes[0];
            File.Delete(path);
            // A cut at 11 leaves ten pure class-0 samples (entropy 0) beside twenty mixed half and
            // half (entropy 1), a size-weighted 20/30 = 0.667 below the parent's 0.918. Weighting
            // by size is what makes this cut pay, so the root must cut at a block border.
            Assert.Contains(root.threshold, new double[] { 11, 21 });
        }

        [Fact]
        public void BinarySaveAndLoadKeepTheForestAndRefuseOtherTypes()
        {
            TrainingSet set = makeSet(15);
            RandomForest forest = new RandomForest { rfMode = RFmode.Cosine };
            forest.buildForest(set.features, set.labels, 15, true, 0, 0);
            int[] before = classifyProbes(forest);
            Assert.Equal(new[] { 0, 1, 2 }, before);

            string path = tempFile(".bin");
            forest.saveForest(path);
            // Loading through the constructor must keep the split mode, the category count and the
            // probe results.
            RandomForest loaded = new RandomForest(path);
            Assert.Equal(RFmode.Cosine, loaded.rfMode);
            Assert.Equal(3, loaded.nrOfCategories);
            Assert.Equal(before, classifyProbes(loaded));

            // A path with no file behind it gives a forest with zero categories instead of an
            // exception.
            Assert.Equal(0, new RandomForest(tempFile(".bin")).nrOfCategories);

#pragma warning disable SYSLIB0011
            // SYSLIB0011 is the BinaryFormatter obsoletion warning, silenced only around this
            // write of a TrainingSet, so that the file holds a type other than a forest.
            using (FileStream file = File.Create(path))
            {
                new BinaryFormatter().Serialize(file, set);
            }
#pragma warning restore SYSLIB0011
            SerializationException refused = Assert.Throws<SerializationException>(() => new RandomForest(path));
            Assert.Contains("Unexpected type", refused.Message);
            File.Delete(path);
        }

        [Fact]
        public void XmlSaveAndLoadPlainAndGzKeepFeatureDescription()
        {
            TrainingSet set = makeSet(15);
            // The description is set before training and must survive both the plain and the
            // gzipped XML round trip.
            RandomForest forest = new RandomForest { featureDescription = "x;y;z;bias" };
            forest.buildForest(set.features, set.labels, 15, true, 0, 0);
            foreach (string ending in new[] { ".xml", ".xml.gz" })
            {
                string path = tempFile(ending);
                forest.saveXmlForest(path);
                RandomForest loaded = RandomForest.readXmlForest(path);
                File.Delete(path);
                Assert.Equal("x;y;z;bias", loaded.featureDescription);
                Assert.Equal(3, loaded.nrOfCategories);
                Assert.Equal(new[] { 0, 1, 2 }, classifyProbes(loaded));
            }
            // Reading a path that holds no file gives null.
            Assert.Null(RandomForest.readXmlForest(tempFile(".xml")));
        }

        [Fact]
        public void PerformanceOnUnusedSamplesScoresTheLeftOutSamples()
        {
            // the left out samples are the three probes and one probe with a wrong label
            TrainingSet set = makeSet(10);
            // Indices 0 to 29 are the 30 makeSet samples; the four samples appended below (30 to
            // 33) stay out of training.
            List<int> trainingSample = Enumerable.Range(0, 30).ToList();
            set.features.AddRange(probes.Append(probes[0]));
            set.labels.AddRange(new[] { 0, 1, 2, 1 });
            RandomForest forest = new RandomForest();
            forest.buildForest(set.features, set.labels, 15, true, 0, 0, trainingSample);
            double ratio = forest.performanceOnUnusedSamples(set.features.ToArray(), set.labels.ToArray(), trainingSample);
            // The forest returns 0 for the copy of probe 0 labelled 1, so 3 of the 4 left-out
            // samples are right, giving 0.75.
            Assert.Equal(0.75, ratio);
        }

        [Fact]
        public void CompressedSerializationSavesAndLoadsTrainingSets()
        {
            TrainingSet set = makeSet(5);
            foreach (bool binary in new[] { false, true })
            {
                string path = tempFile(".gz");
                Assert.True(set.Save(path, binary));
                TrainingSet loaded = path.Load<TrainingSet>(binary);
                File.Delete(path);
                Assert.Equal(set.labels, loaded.labels);
                Assert.Equal(set.features, loaded.features);
            }
            // A path inside a directory that does not exist makes Save return false.
            Assert.False(set.Save(Path.Combine(tempFile(""), "set.gz")));
            Assert.Null(tempFile(".gz").Load<TrainingSet>());

            // a binary file naming a type that a TrainingSet does not hold is refused before that type is built
            string other = tempFile(".gz");
            Assert.True(new Counted().Save(other, true));
            Assert.Null(other.Load<TrainingSet>(true));
            File.Delete(other);
            // Load returned null, and built staying 0 shows that the Counted object was never
            // deserialized.
            Assert.Equal(0, Counted.built);
        }

        [Serializable]
        private class Counted
        {
            /// <summary>
            /// A static counter is needed because a refused load returns no instance to inspect;
            /// the callback below raises it once per Counted object rebuilt from a stream.
            /// </summary>
            public static int built;

            [OnDeserialized]
            private void onDeserialized(StreamingContext context)
            {
                built++;
            }
        }
    }
}
