/*
 * Trains and applies a random-forest classifier over feature vectors with integer labels, and
 * saves or loads the trained trees. Training draws a random subset of sample indices per tree,
 * grows each tree recursively through nodeFactory and makeLeftAndRightNodes, and scores every tree
 * on the samples it did not draw to give an out-of-bag accuracy. Each internal node splits on one
 * of four rules chosen by rfMode: a single feature under Gini or Shannon impurity, the cosine to a
 * class mean, or the Euclidean distance to a class mean. Classification sends a vector down every
 * tree and takes a majority vote. Trees are kept as linked Node objects and are flattened into
 * index-linked lists for XML files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LungSegUtil
{
    public class RandomForest
    {
        /// <summary>
        /// XML-friendly copy of a whole forest, with each tree flattened into a list so no object
        /// references have to be serialized.
        /// </summary>
        [Serializable]
        public class ForestForSaving
        {
            /// <summary>
            /// Stays -1 when the parameterless constructor is used; the XML reader then fills the
            /// field from the file.
            /// </summary>
            public int nTrees = -1;
            public int nCategories;
            public List<Tree> trees = new List<Tree>();
            /// <summary>
            /// Average node count per tree, stored with the file; readXmlForest does not read it
            /// back.
            /// </summary>
            public double meanNodesPerTree = 0;
            public RFmode rfMode;

            public string featureDescription;

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to create the object before
            /// it fills the fields.
            /// </summary>
            public ForestForSaving()
            {
            }

            /// <summary>
            /// Flattens each root node with Tree.convertTree and then averages the node counts. For
            /// example, trees with 7, 9 and 11 nodes give 27 / 3 = 9.
            /// </summary>
            public ForestForSaving(List<Node> trees, int nCategories, RFmode rfMode, string featureDescription)
            {
                foreach (Node tree in trees)
                {
                    this.trees.Add(Tree.convertTree(tree));
                }
                this.nCategories = nCategories;
                this.rfMode = rfMode;
                this.nTrees = this.trees.Count;

                this.featureDescription = featureDescription;

                foreach (Tree tree in this.trees)
                {
                    this.meanNodesPerTree += tree.idxNodes.Count;
                }
                // Guards the division so an empty list of trees leaves the mean at 0 instead of
                // dividing by zero.
                if (this.nTrees > 0)
                {
                    this.meanNodesPerTree /= this.nTrees;
                }
            }
        }

        /// <summary>
        /// One tree as a flat list, where children are referred to by position in idxNodes rather
        /// than by reference.
        /// </summary>
        [Serializable]
        public class Tree
        {

            public List<NodeWithIdxPtrs> idxNodes = new List<NodeWithIdxPtrs>();

            /// <summary>
            /// Collects every node reachable from startNode using an explicit stack, with the root
            /// at index 0, then records each node's children as list indices. For a root R whose
            /// children are A (left) and B (right), the list is [R, A, B] and R gets leftIdx 1 and
            /// rightIdx 2. The Contains checks stop a node that can be reached twice from being
            /// listed twice.
            /// </summary>
            public static Tree convertTree(Node startNode)
            {
                Stack<Node> stack = new Stack<Node>();
                List<Node> nodes = new List<Node>();
                nodes.Add(startNode);
                stack.Push(startNode);
                while (stack.Count > 0)
                {
                    Node node = stack.Pop();
                    if ((node.left != null) && !nodes.Contains(node.left))
                    {
                        nodes.Add(node.left);
                        stack.Push(node.left);
                    }
                    if ((node.right != null) && !nodes.Contains(node.right))
                    {
                        nodes.Add(node.right);
                        stack.Push(node.right);
                    }

                }
                // A second pass is needed because a child's index is only known once the whole
                // list has been collected.
                Tree tree = new Tree();
                for (int i = 0; i < nodes.Count; i++)
                {
                    Node node = nodes[i];
                    NodeWithIdxPtrs nptr = new NodeWithIdxPtrs(nodes[i]);
                    // IndexOf returns -1 for a null child, so leaves end up with leftIdx and
                    // rightIdx of -1.
                    nptr.leftIdx = nodes.IndexOf(node.left);
                    nptr.rightIdx = nodes.IndexOf(node.right);
                    tree.idxNodes.Add(nptr);
                }
                return tree;
            }

            /// <summary>
            /// Rebuilds linked nodes in two passes. The first pass creates every node, so the
            /// second pass can link children by index whatever order they were listed in. Negative
            /// indices mark missing children, and element 0 is the root because convertTree always
            /// puts the start node first.
            /// </summary>
            public static Node convertToStartNode(Tree tree)
            {
                List<Node> nodes = new List<Node>();
                for (int i = 0; i < tree.idxNodes.Count; i++)
                {
                    nodes.Add(tree.idxNodes[i].convertToNode());                    
                }
                for (int i = 0; i < tree.idxNodes.Count; i++)
                {
                    if (tree.idxNodes[i].leftIdx >= 0)
                    {
                        nodes[i].left = nodes[tree.idxNodes[i].leftIdx];
                    }
                    if (tree.idxNodes[i].rightIdx >= 0)
                    {
                        nodes[i].right = nodes[tree.idxNodes[i].rightIdx];
                    }
                }
                return nodes[0];
            }
        }

        /// <summary>
        /// Node data plus the positions of its children within Tree.idxNodes, with -1 meaning no
        /// child.
        /// </summary>
        [Serializable]
        public class NodeWithIdxPtrs
        {
            public int leftIdx;
            public int rightIdx;

            public double[] cosineClassifier;
            public double[] meanVecEuc;
            public double threshold;
            public int selectedFeature;
            public int? category = null;

            public NodeWithIdxPtrs()
            {
            }

            /// <summary>
            /// Copies the classifier arrays by reference, so this object and the source node share
            /// the same arrays.
            /// </summary>
            public NodeWithIdxPtrs(Node n)
            {
                this.category = n.category;
                this.cosineClassifier = n.cosineClassifier;
                this.meanVecEuc = n.meanVecEuc;
                this.threshold = n.threshold;
                this.selectedFeature = n.selectedFeature;
            }

            public Node convertToNode()
            {
                return new Node { category = this.category, cosineClassifier = this.cosineClassifier, meanVecEuc = this.meanVecEuc, threshold = this.threshold, selectedFeature = this.selectedFeature };
            }
        }

        /// <summary>
        /// Tree node. It is a leaf when category is set; otherwise threshold and one of
        /// cosineClassifier, meanVecEuc or selectedFeature (picked by rfMode) decide whether a
        /// vector goes left (value at or above threshold) or right.
        /// </summary>
        [Serializable]
        public class Node
        {
            public Node left;
            public Node right;
            public double[] cosineClassifier;
            public double[] meanVecEuc;
            public double threshold;
            public int selectedFeature;
            public int? category = null;
        }

        /// <summary>
        /// Object graph written by saveForest and read by the file constructor. It holds linked
        /// root nodes, not the flattened form used for XML.
        /// </summary>
        [Serializable]
        protected class Forest
        {
            public List<Node> trees;

            public int nCategories;
            public RFmode rfMode = RFmode.Gini;

            public Forest(List<Node> trees, int nCategories, RFmode rfMode)
            {
                this.trees = trees;
                this.nCategories = nCategories;
                this.rfMode = rfMode;
            }
        }

        /// <summary>
        /// Limits binary deserialization to the listed types; any other type named in the stream
        /// makes BindToType throw a SerializationException before an object of that type is
        /// created.
        /// </summary>
        private sealed class ForestBinder : SerializationBinder
        {
            private static readonly Type[] allowedTypes = { typeof(Forest), typeof(Node), typeof(Node[]), typeof(List<Node>), typeof(RFmode), typeof(double[]), typeof(int?) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The type is resolved from its assembly-qualified name, and a null result (an
                // unknown type) is rejected just like a type that is not in the list.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if ((type == null) || !allowedTypes.Contains(type))
                {
                    throw new SerializationException("Unexpected type in forest file: " + typeName);
                }
                return type;
            }
        }


        private const bool useClassBalancedSamples = false;



        /// <summary>
        /// One root node per tree. The parallel builder fills it by index after first padding it
        /// with nulls.
        /// </summary>
        private List<Node> treeList = new List<Node>();

        /// <summary>
        /// Fraction of the training indices drawn for each tree; for example, 0.67 of 100 samples
        /// gives (int)66.99 = 66 indices.
        /// </summary>
        private double randomSampleSize = 0.67;
        /// <summary>
        /// Fraction of features tried at each Gini or Shannon split. It only applies when it is in
        /// (0, 1]; at the default of -1 the square-root rule is used.
        /// </summary>
        private double randomFeatureSize = -1;
        /// <summary>
        /// Per-category sampling fractions. They are used only when the array length equals
        /// nCategories, and a value of 0 or less falls back to randomSampleSize.
        /// </summary>
        private double[] randomSampleSizePerClass;

        public RFmode rfMode = RFmode.Gini;

        public string featureDescription;

        /// <summary>
        /// Equals the largest training label plus one, so labels must be non-negative and are used
        /// directly as array indices.
        /// </summary>
        private int nCategories = 0;

        public int nrOfCategories
        {
            get { return this.nCategories; }
        }

        public RandomForest()
        {
        }

        public RandomForest(List<double[]> data, List<int> givenCategories, int nNumberOfTrees)
        {
            this.buildForestParallel(data, givenCategories, nNumberOfTrees);
        }

        /// <summary>
        /// Loads a binary forest written by saveForest. If the file does not exist, the forest
        /// stays empty with nCategories 0. featureDescription is not part of the binary format, so
        /// it stays null.
        /// </summary>
        public RandomForest(string fileName)
        {
            if (File.Exists(fileName))
            {
                Stream openFileStream = File.OpenRead(fileName);
                BinaryFormatter deserializer = new BinaryFormatter();
                // The binder must be set before Deserialize so that every type named in the stream
                // goes through the allowed-type check.
                deserializer.Binder = new ForestBinder();
                Forest forest = (Forest)deserializer.Deserialize(openFileStream);
                openFileStream.Close();
                this.treeList = forest.trees;
                this.nCategories = forest.nCategories;
                this.rfMode = forest.rfMode;
            }
        }

        /// <summary>
        /// Writes treeList, nCategories and rfMode through BinaryFormatter, first deleting any
        /// existing file so File.Create starts from an empty one.
        /// </summary>
        public void saveForest(string fileName)
        {
            Forest forest = new Forest(treeList, nCategories, rfMode);

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            Stream SaveFileStream = File.Create(fileName);
            BinaryFormatter serializer = new BinaryFormatter();
            serializer.Serialize(SaveFileStream, forest);
            SaveFileStream.Close();
        }

        /// <summary>
        /// Flattens the trees into ForestForSaving and writes XML. Plain XML is written unless
        /// compression is requested or the file name ends in "gz", in which case
        /// CompressedSerialization.Save is used instead.
        /// </summary>
        public void saveXmlForest(string fileName, bool compressed = false)
        {
            ForestForSaving forest = new ForestForSaving(treeList, nCategories, rfMode, this.featureDescription);

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // The file extension overrides the compressed argument only in one direction: a name
            // ending in "gz" always forces compression.
            if ((fileName.EndsWith("gz")))
            {
                compressed = true;
            }

            if (!compressed)
            {
                StreamWriter SaveFileStream = new StreamWriter(fileName);
                XmlSerializer serializer = new XmlSerializer(typeof(ForestForSaving));
                serializer.Serialize(SaveFileStream, forest);
                SaveFileStream.Close();
            }
            else
            {
                CompressedSerialization.Save<ForestForSaving>(forest, fileName, false);
            }
        }

        /// <summary>
        /// Counterpart of saveXmlForest. It returns null when the file is missing and uses the same
        /// "gz" rule to choose the reader. Each flattened tree is converted back to a root node.
        /// </summary>
        public static RandomForest readXmlForest(string fileName, bool compressed = false)
        {
            FileInfo fi = new FileInfo(fileName);

            if (!fi.Exists)
            {
                return null;
            }

            if ((fileName.EndsWith("gz")))
            {
                compressed = true;
            }
            ForestForSaving savedForestObject = null;
            if (compressed)
            {
                savedForestObject = CompressedSerialization.Load<RandomForest.ForestForSaving>(fileName, false);
            }
            else
            {
                FileStream openFileStream = new FileStream(fileName, FileMode.Open);
                XmlSerializer deserializer = new XmlSerializer(typeof(ForestForSaving));
                savedForestObject = (ForestForSaving)deserializer.Deserialize(openFileStream);
                openFileStream.Close();
            }
            // The default constructor leaves treeList empty, so the converted trees are appended
            // in their saved order.
            RandomForest forest = new RandomForest();
            forest.rfMode = savedForestObject.rfMode;
            forest.nCategories = savedForestObject.nCategories;
            forest.featureDescription = savedForestObject.featureDescription;
            foreach (Tree tree in savedForestObject.trees)
            {
                forest.treeList.Add(Tree.convertToStartNode(tree));
            }
            return forest;
        }


        /// <summary>
        /// Draws a separate sample from each category without replacement. The count per category
        /// is Round(fraction × category size), falling back to (int)(randomSampleSize × size) when
        /// the fraction is 0 or less. The count is capped at size − 1, so a category with samples
        /// always leaves at least one index out of bag. For example, 10 samples at fraction 1.0
        /// give Round(10) = 10, which is capped to 9.
        /// </summary>
        private List<int> getRandomSampleOutOfTrainingSet(double[] randomSampleSizePerClass, List<int> givenCategories, List<int> trainingSample, Random rnd)
        {
            List<int>[] categoryLists = new List<int>[this.nCategories];
            for (int i = 0; i < this.nCategories; i++)
            {
                categoryLists[i] = new List<int>();
            }
            foreach (int sampleIndex in trainingSample)
            {
                // Labels index the array directly, so every label in trainingSample must be below
                // nCategories.
                categoryLists[givenCategories[sampleIndex]].Add(sampleIndex);
            }
            List<int> randomSample = new List<int>();
            for (int k = 0; k < this.nCategories; k++)
            {
                List<int> categorySamples = categoryLists[k];
                int fillUpIndex = (int)Math.Round(randomSampleSizePerClass[k] * categorySamples.Count);
                if (randomSampleSizePerClass[k] <= 0)
                {
                    fillUpIndex = (int)(this.randomSampleSize * categorySamples.Count);
                }
                // For an empty category the cap is -1, so the while loop below does not run and
                // nothing is drawn from it.
                fillUpIndex = Math.Min(fillUpIndex, categorySamples.Count - 1);
                List<int> subSample = new List<int>();
                while (subSample.Count < fillUpIndex)
                {
                    int rndidx = rnd.Next(categorySamples.Count);
                    int smpl = categorySamples[rndidx];
                    subSample.Add(smpl);
                    // Removing each drawn index from the category's local list prevents it from
                    // being drawn twice.
                    categorySamples.Remove(smpl);
                }
                randomSample.AddRange(subSample);
            }
            return randomSample;
        }

        /// <summary>
        /// Draws sizeOfRandomSample distinct positions from trainingSample without replacement and
        /// returns the sample indices stored at those positions. It keeps drawing until enough
        /// distinct positions have been found, so sizeOfRandomSample must not exceed
        /// trainingSample.Count.
        /// </summary>
        private List<int> getRandomSampleOutOfTrainingSet(int sizeOfRandomSample, List<int> trainingSample, Random rnd)
        {
            int[] RandomSample = new int[sizeOfRandomSample];
            HashSet<int> dict = new HashSet<int>();
            int zaehler = 0;
            #region RandomSample
            do
            {
                int rndidx = rnd.Next(trainingSample.Count);
                // The HashSet tracks positions already taken, so repeated random draws are skipped
                // and do not fill a slot.
                if (!dict.Contains(rndidx))
                {
                    RandomSample[zaehler] = trainingSample[rndidx];
                    dict.Add(rndidx);
                    zaehler++;
                }
            }
            while (zaehler < sizeOfRandomSample);
            #endregion
            return RandomSample.ToList();
        }

        private List<int> getBalancedRandomSampleOutOfTrainingSet(int sizeOfRandomSample, List<int> trainingSample, Random rnd, int nCategories, List<int> givenCategories)
        {
            List<int>[] categoryLists = new List<int>[nCategories];
            for (int i = 0; i < nCategories; i++)
            {
                categoryLists[i] = new List<int>();
            }
            foreach (int sampleIndex in trainingSample)
            {
                categoryLists[givenCategories[sampleIndex]].Add(sampleIndex);
            }
            int[] costPerCategory = new int[nCategories];
            for (int i = 0; i < nCategories; i++)
            {
                costPerCategory[i] = categoryLists[i].Count;
            }
            int newTotal = 0;
            int maxCost = 0;
            for (int i = 0; i < nCategories; i++)
            {
                newTotal += costPerCategory[i];
                maxCost = Math.Max(maxCost, costPerCategory[i]);
            }
            while (newTotal > sizeOfRandomSample)
            {
                for (int i = 0; i < nCategories; i++)
                {
                    if (costPerCategory[i] == maxCost)
                    {
                        costPerCategory[i]--;
                        newTotal--;
                    }
                    if (newTotal <= sizeOfRandomSample)
                    {
                        break;
                    }
                }
                maxCost--;
            }

            List<int> RandomSample = new List<int>();
            for (int i = 0; i < nCategories; i++)
            {
                int zaehler = 0;
                do
                {
                    int rndidx = rnd.Next(categoryLists[i].Count);
                    int smpl = categoryLists[i][rndidx];
                    if (!RandomSample.Contains(smpl))
                    {
                        RandomSample.Add(smpl);
                        zaehler++;
                    }
                }
                while (zaehler < costPerCategory[i]);
            }
            return RandomSample;
        }


        /// <summary>
        /// Returns nRandomFeatures distinct feature indices, below nFeatures, taken in the
        /// enumeration order of the HashSet. Callers keep nRandomFeatures at or below nFeatures,
        /// which allows the loop to finish.
        /// </summary>
        private int[] getRandomSampleOutOfFeatures(int nRandomFeatures, Random rnd, int nFeatures)
        {
            HashSet<int> dict = new HashSet<int>();
            do
            {
                int rndidx = rnd.Next(nFeatures);
                if (!dict.Contains(rndidx))
                {
                    dict.Add(rndidx);
                }
            }
            while (dict.Count < nRandomFeatures);
            return dict.ToArray();
        }

        private double[] makeClassifier(int[] sample, int[] givenCategories, double[][] data)
        {
            int[] counter = new int[this.nCategories];
            foreach (int sampleIndex in sample)
            {
                counter[givenCategories[sampleIndex]]++;
            }
            int choosenCategory = -1;
            int maxValue = -1;
            for (int i = 0; i < this.nCategories; i++)
            {
                if (counter[i] > maxValue)
                {
                    maxValue = counter[i];
                    choosenCategory = i;
                }
            }
            List<int> finalSample = new List<int>();
            foreach (int sampleIndex in sample)
            {
                if (givenCategories[sampleIndex] == choosenCategory)
                {
                    finalSample.Add(sampleIndex);
                }
            }
            int numberOfFeatures = data[0].Length;
            double[] meanVec = new double[numberOfFeatures];
            for (int i = 0; i < numberOfFeatures; i++)
            {
                foreach (int sampleIndex in finalSample)
                {
                    meanVec[i] += data[sampleIndex][i];
                }
            }
            double lengthVec = 0;
            for (int i = 0; i < numberOfFeatures; i++)
            {
                lengthVec += meanVec[i] * meanVec[i];
            }
            if (lengthVec > 0)
            {
                lengthVec = Math.Sqrt(lengthVec);
                for (int i = 0; i < numberOfFeatures; i++)
                {
                    meanVec[i] /= lengthVec;
                }
            }
            return meanVec;
        }



        /// <summary>
        /// Finds the category with the most samples, where a tie goes to the lowest index because
        /// the comparison is strict. It returns the component-wise mean of the samples in that
        /// category. For example, counts [3, 5, 5] pick category 1. The feature count is taken from
        /// data[0], so every vector must be at least that long.
        /// </summary>
        private double[] getMeanVecOfMajorityCategory(List<int> sample, List<double[]> data, List<int> givenCategories, out int choosenCategory)
        {
            int[] counter = new int[this.nCategories];
            foreach (int sampleIndex in sample)
            {
                counter[givenCategories[sampleIndex]]++;
            }
            choosenCategory = -1;
            int maxValue = -1;
            for (int i = 0; i < this.nCategories; i++)
            {
                if (counter[i] > maxValue)
                {
                    maxValue = counter[i];
                    choosenCategory = i;
                }
            }
            List<int> finalSample = new List<int>();
            foreach (int sampleIndex in sample)
            {
                if (givenCategories[sampleIndex] == choosenCategory)
                {
                    finalSample.Add(sampleIndex);
                }
            }
            int numberOfFeatures = data[0].Length;
            double[] meanVec = new double[numberOfFeatures];
            for (int i = 0; i < numberOfFeatures; i++)
            {
                foreach (int sampleIndex in finalSample)
                {
                    meanVec[i] += data[sampleIndex][i];
                }
                // finalSample holds at least one index whenever sample is non-empty, because the
                // chosen category occurs in the sample.
                meanVec[i] /= finalSample.Count;
            }
            return meanVec;
        }

        /// <summary>
        /// Builds the cosine split. The majority-category mean is scaled to unit length, and each
        /// sample's cosine to it is computed. The threshold is the midpoint between the lowest
        /// cosine inside the category and the highest cosine outside it. For example, in-category
        /// cosines [0.8, 0.9] and outside cosines [0.3, 0.5] give (0.8 + 0.5) / 2 = 0.65; samples
        /// at 0.65 or above go left.
        /// </summary>
        private double[] makeClassifierAndThreshold(List<int> sample, ref double threshold, List<double[]> data, List<int> givenCategories)
        {
            int choosenCategory;
            double[] meanVec = this.getMeanVecOfMajorityCategory(sample, data, givenCategories, out choosenCategory);
            int numberOfFeatures = meanVec.Length;
            double lengthVec = 0;
            for (int i = 0; i < numberOfFeatures; i++)
            {
                lengthVec += meanVec[i] * meanVec[i];
            }
            // A zero-length mean is left as it is, because dividing by 0 would fill the vector
            // with NaN.
            if (lengthVec > 0)
            {
                lengthVec = Math.Sqrt(lengthVec);
                for (int i = 0; i < numberOfFeatures; i++)
                {
                    meanVec[i] /= lengthVec;
                }
            }
            #region compute mean cosine
            List<double> cosinesCategory = new List<double>();
            List<double> cosinesOutside = new List<double>();
            double cosine;
            foreach (int sampleIndex in sample)
            {
                cosine = getCosine(meanVec, data[sampleIndex]);
                if (givenCategories[sampleIndex] == choosenCategory)
                {
                    cosinesCategory.Add(cosine);
                }
                else
                {
                    cosinesOutside.Add(cosine);
                }
            }
            cosinesCategory.Sort();
            cosinesOutside.Sort();
            // With no samples outside the category, the threshold is set 1 below the lowest
            // cosine, so every sample compares at or above it.
            if (cosinesOutside.Count > 0)
            {
                threshold = (cosinesCategory[0] + cosinesOutside[cosinesOutside.Count - 1]) / 2.0;
            }
            else
            {
                threshold = cosinesCategory[0] - 1;
            }
            #endregion                
            return meanVec;
        }

        /// <summary>
        /// Builds the Euclidean split. It measures each sample's distance to the majority-category
        /// mean and lets findBestThreshold_Gini choose the distance cut. Samples at or beyond the
        /// threshold distance go left.
        /// </summary>
        private double[] makeMeanVecAndThreshold_EucDistGini(List<int> sample, ref double threshold, List<double[]> data, List<int> givenCategories)
        {
            int choosenCategory;
            double[] meanVec = this.getMeanVecOfMajorityCategory(sample, data, givenCategories, out choosenCategory);
            List<double> distances = new List<double>();
            List<int> cats = new List<int>();
            foreach (int sampleIndex in sample)
            {
                distances.Add(this.getEucDist(meanVec, data[sampleIndex]));
                cats.Add(givenCategories[sampleIndex]);
            }
            this.findBestThreshold_Gini(distances, cats, ref threshold);
            return meanVec;
        }

        /// <summary>
        /// Tries a random subset of features: round(√nFeatures), at least 1, or randomFeatureSize ×
        /// nFeatures when that fraction is in (0, 1]. It keeps the feature whose best threshold has
        /// the lowest weighted Gini. For example, 10 features give round(3.16) = 3 candidates, or 5
        /// with a fraction of 0.5. If no candidate scores below double.MaxValue, feature 0 with
        /// threshold 0 is returned.
        /// </summary>
        private int findBestFeatureAndThreshold_Gini(List<int> sample, ref double bestThreshold, List<double[]> data, List<int> givenCategories, Random rnd)
        {
            int nFeatures = data[0].Length;
            int nRandomFeatures = Math.Max(1, (int)Math.Round(Math.Sqrt(nFeatures)));
            if ((randomFeatureSize > 0) && (randomFeatureSize <= 1))
            {
                nRandomFeatures = Math.Max(1, (int)Math.Round(randomFeatureSize * nFeatures));
            }

            int bestFeature = -1;
            double bestGini = double.MaxValue;
            bestFeature = 0;
            bestThreshold = 0;

            int[] sampleFeatures = getRandomSampleOutOfFeatures(nRandomFeatures, rnd, nFeatures);
            for (int sF = 0; sF < nRandomFeatures; sF++)
            {
                int feature = sampleFeatures[sF];

                List<double> valsFeature = new List<double>();
                List<int> cats = new List<int>();
                foreach (int sampleIndex in sample)
                {
                    double val = data[sampleIndex][feature];
                    valsFeature.Add(val);
                    cats.Add(givenCategories[sampleIndex]);
                }

                double currentThreshold = 0;
                double currentBestFeatureGini = this.findBestThreshold_Gini(valsFeature, cats, ref currentThreshold);

                // The strict comparison keeps the earlier feature on a tie, and it never picks a
                // feature whose score stayed at double.MaxValue.
                if (currentBestFeatureGini < bestGini)
                {
                    bestGini = currentBestFeatureGini;
                    bestThreshold = currentThreshold;
                    bestFeature = feature;
                }
            }
            return bestFeature;
        }

        /// <summary>
        /// Uses each value in turn as a candidate threshold. Values at or above it count as left,
        /// the rest as right. Each side's Gini impurity Σp(1 − p) is weighted by that side's count,
        /// and the lowest sum wins; its threshold is written to currentThreshold. If no candidate
        /// scores, currentThreshold is left unchanged and double.MaxValue is returned.
        /// </summary>
        private double findBestThreshold_Gini(List<double> valsFeature, List<int> cats, ref double currentThreshold)
        {
            double currentBestFeatureGini = double.MaxValue;
            #region search for best threshold
            for (int t = 0; t < valsFeature.Count; t++)
            {
                double threshold = valsFeature[t];
                double[] halfLeftProbs = new double[this.nCategories];
                double[] halfRightProbs = new double[this.nCategories];
                double cntLeft = 0;
                double cntRight = 0;

                #region count categories of samples left and right to current threshold
                for (int s = 0; s < valsFeature.Count; s++)
                {
                    if (valsFeature[s] >= threshold)
                    {
                        halfLeftProbs[cats[s]]++;
                        cntLeft++;
                    }
                    else
                    {
                        halfRightProbs[cats[s]]++;
                        cntRight++;
                    }
                }
                #endregion

                #region compute divergence to randomly fitted classifier
                // When the threshold equals the minimum value, the right side is empty and 0 / 0
                // makes its probabilities NaN. The resulting gini is NaN, and NaN < x is false, so
                // that candidate can never be chosen.
                double divergenceLeft = 0;
                for (int i = 0; i < this.nCategories; i++)
                {
                    halfLeftProbs[i] /= cntLeft;
                }
                for (int i = 0; i < this.nCategories; i++)
                {
                    divergenceLeft += halfLeftProbs[i] * (1 - halfLeftProbs[i]);
                }

                double divergenceRight = 0;
                for (int i = 0; i < this.nCategories; i++)
                {
                    halfRightProbs[i] /= cntRight;
                }
                for (int i = 0; i < this.nCategories; i++)
                {
                    divergenceRight += halfRightProbs[i] * (1 - halfRightProbs[i]);
                }
                #endregion

                // Worked example: values [1, 2, 3] with categories [0, 0, 1]. Threshold 1 gives
                // NaN and is skipped. Threshold 2 gives left {2, 3} with impurity 0.5 and right
                // {1} with impurity 0, so the score is 2 × 0.5 = 1. Threshold 3 gives two pure
                // sides and a score of 0, so 3 is chosen.
                double gini = cntLeft * divergenceLeft + cntRight * divergenceRight;

                if (gini < currentBestFeatureGini)
                {
                    currentBestFeatureGini = gini;
                    currentThreshold = threshold;
                }
            }
            #endregion
            return currentBestFeatureGini;
        }


        /// <summary>
        /// Same search as the Gini version, but each side is scored by Shannon entropy −Σp ln p
        /// weighted by its count. The default feature 0 with threshold 0 is likewise returned if
        /// nothing scores below double.MaxValue.
        /// </summary>
        private int findBestFeatureAndThreshold_ShannonEntropy(List<int> sample, ref double bestThreshold, List<double[]> data, List<int> givenCategories, Random rnd)
        {
            int nFeatures = data[0].Length;
            int nRandomFeatures = Math.Max(1, (int)Math.Round(Math.Sqrt(nFeatures)));
            if ((randomFeatureSize > 0) && (randomFeatureSize <= 1))
            {
                nRandomFeatures = Math.Max(1, (int)Math.Round(randomFeatureSize * nFeatures));
            }


            int bestFeature = -1;
            double bestShannon = double.MaxValue;
            bestFeature = 0;
            bestThreshold = 0;

            int[] sampleFeatures = getRandomSampleOutOfFeatures(nRandomFeatures, rnd, nFeatures);
            foreach (int feature in sampleFeatures)
            {

                List<double> valsFeature = new List<double>();
                List<int> cats = new List<int>();
                foreach (int sampleIndex in sample)
                {
                    double val = data[sampleIndex][feature];
                    valsFeature.Add(val);
                    cats.Add(givenCategories[sampleIndex]);
                }

                double currentBestFeatureShannon = double.MaxValue;
                double currentThreshold = 0;
                #region search for best threshold
                for (int t = 0; t < valsFeature.Count; t++)
                {
                    double threshold = valsFeature[t];
                    double[] halfLeftProbs = new double[this.nCategories];
                    double[] halfRightProbs = new double[this.nCategories];
                    double cntLeft = 0;
                    double cntRight = 0;

                    #region count categories of samples left and right to current threshold
                    for (int s = 0; s < valsFeature.Count; s++)
                    {
                        if (valsFeature[s] >= threshold)
                        {
                            halfLeftProbs[cats[s]]++;
                            cntLeft++;
                        }
                        else
                        {
                            halfRightProbs[cats[s]]++;
                            cntRight++;
                        }
                    }
                    #endregion

                    #region compute divergence to randomly fitted classifier
                    double shannonLeft = 0;
                    for (int i = 0; i < this.nCategories; i++)
                    {
                        halfLeftProbs[i] /= cntLeft;
                    }
                    for (int i = 0; i < this.nCategories; i++)
                    {
                        // The p > 0 test skips ln 0. It also skips NaN, because NaN > 0 is false,
                        // so an empty side adds 0 instead of NaN.
                        if (halfLeftProbs[i] > 0)
                        {
                            shannonLeft -= halfLeftProbs[i] * Math.Log(halfLeftProbs[i]);
                        }
                    }

                    double shannonRight = 0;
                    for (int i = 0; i < this.nCategories; i++)
                    {
                        halfRightProbs[i] /= cntRight;
                    }
                    for (int i = 0; i < this.nCategories; i++)
                    {
                        if (halfRightProbs[i] > 0)
                        {
                            shannonRight -= halfRightProbs[i] * Math.Log(halfRightProbs[i]);
                        }
                    }
                    #endregion

                    // Unlike the Gini search, the threshold at the minimum value (everything on
                    // the left) is therefore still scored, as count × entropy of the whole sample.
                    // For values [1, 2, 3] with categories [0, 0, 1] that is 3 × 0.637 ≈ 1.91,
                    // which is beaten by 0 at threshold 3.
                    double shannon = cntLeft * shannonLeft + cntRight * shannonRight;

                    if (shannon < currentBestFeatureShannon)
                    {
                        currentBestFeatureShannon = shannon;
                        currentThreshold = threshold;
                    }
                }
                #endregion

                if (currentBestFeatureShannon < bestShannon)
                {
                    bestShannon = currentBestFeatureShannon;
                    bestThreshold = currentThreshold;
                    bestFeature = feature;
                }
            }
            return bestFeature;
        }


        /// <summary>
        /// Cosine of the angle between two vectors, computed over the length of s1. It returns 0
        /// when either vector has zero length, which avoids dividing by zero.
        /// </summary>
        private double getCosine(double[] s1, double[] s2)
        {
            double top = 0, bottom1 = 0, bottom2 = 0;
            for (int i = 0; i < s1.Length; i++)
            {
                top += s1[i] * s2[i];
                bottom1 += s1[i] * s1[i];
                bottom2 += s2[i] * s2[i];
            }
            double cosine = 0;
            if (bottom1 > 0 && bottom2 > 0)
            {
                cosine = top / Math.Sqrt(bottom1 * bottom2);
            }
            return cosine;
        }

        /// <summary>
        /// Euclidean distance over the length of s, so meanVec must have at least as many entries.
        /// </summary>
        private double getEucDist(double[] meanVec, double[] s)
        {
            double sum = 0;
            for (int i = 0; i < s.Length; i++)
            {
                double d = meanVec[i] - s[i];
                sum += (d * d);
            }
            return Math.Sqrt(sum);
        }

        private double getThresholdMinMax(int[] sample, double[] classifier, double[][] data)
        {
            double minCos = double.MaxValue;
            double maxCos = double.MinValue;
            double cosine;
            foreach (int s in sample)
            {
                cosine = getCosine(classifier, data[s]);
                if (Math.Abs(cosine) > 1.001)
                {
                    Console.WriteLine("??");
                }
                if (cosine < minCos)
                {
                    minCos = cosine;
                }
                if (cosine > maxCos)
                {
                    maxCos = cosine;
                }
            }
            if (sample.Length == 0)
            {
                Console.WriteLine("??");
            }
            if (maxCos > 1.001)
            {
                Console.WriteLine("??");
            }
            if (minCos < -1.001)
            {
                Console.WriteLine("??");
            }
            double threshold = (maxCos + minCos) / 2.0;
            return threshold;
        }

        /// <summary>
        /// Makes a leaf holding the shared category when the sample has a single index or only one
        /// label. Otherwise it fits the split that rfMode selects and leaves category null, which
        /// tells callers to recurse. The sample must contain at least one index, because an empty
        /// sample passes All and then fails on sample[0].
        /// </summary>
        private Node nodeFactory(List<int> sample, List<double[]> data, List<int> givenCategories, Random rnd)
        {
            Node node = new Node();
            #region set category
            if (sample.Count == 1 || sample.All(sampleIndex => givenCategories[sampleIndex] == givenCategories[sample[0]]))
            {
                node.category = givenCategories[sample[0]];
                return node;
            }
            #endregion
            if (rfMode == RFmode.Cosine)
            {
                // node.threshold is passed by ref, so the split helpers write the threshold
                // straight into the node.
                node.cosineClassifier = this.makeClassifierAndThreshold(sample, ref node.threshold, data, givenCategories);
            }
            else if (rfMode == RFmode.EucDistGini)
            {
                node.meanVecEuc = this.makeMeanVecAndThreshold_EucDistGini(sample, ref node.threshold, data, givenCategories);
            }
            else if (rfMode == RFmode.Gini)
            {
                node.selectedFeature = this.findBestFeatureAndThreshold_Gini(sample, ref node.threshold, data, givenCategories, rnd);
            }
            else if (rfMode == RFmode.Shannon)
            {
                node.selectedFeature = this.findBestFeatureAndThreshold_ShannonEntropy(sample, ref node.threshold, data, givenCategories, rnd);
            }
            return node;
        }

        /// <summary>
        /// Marks each sample with 1 (left, value at or above threshold) or 0 (right), using the
        /// same value rule as getCategoryFromTree. If every mark comes out equal, the first sample
        /// is moved to the other side. For example, [1, 1, 1] becomes [0, 1, 1]. With at least two
        /// samples this always leaves both sides non-empty, so each child has fewer samples than
        /// its parent and the recursion ends.
        /// </summary>
        private byte[] splitSample(Node node, List<int> sample, List<double[]> data)
        {
            byte[] splittedSample = new byte[sample.Count];

            int counter = 0;
            double val;
            foreach (int sampleIndex in sample)
            {
                val = -1;
                if (rfMode == RFmode.Cosine)
                {
                    val = this.getCosine(node.cosineClassifier, data[sampleIndex]);
                }
                else if (rfMode == RFmode.EucDistGini)
                {
                    val = this.getEucDist(node.meanVecEuc, data[sampleIndex]);
                }
                else if ((rfMode == RFmode.Gini) || (rfMode == RFmode.Shannon))
                {
                    val = data[sampleIndex][node.selectedFeature];
                }

                if (val >= node.threshold)
                {
                    splittedSample[counter] = 1;
                }
                else
                {
                    splittedSample[counter] = 0;
                }
                counter++;
            }

            bool onlyZero = true;
            for (int i = 0; i < sample.Count; i++)
            {
                if (splittedSample[i] != 0)
                {
                    onlyZero = false;
                    break;
                }
            }
            // This correction runs before the all-ones check. With two or more samples, flipping
            // one 0 to 1 cannot make every mark 1.
            if (onlyZero)
            {
                splittedSample[0] = 1;
            }
            bool onlyOne = true;
            for (int i = 0; i < sample.Count; i++)
            {
                if (splittedSample[i] == 0)
                {
                    onlyOne = false;
                    break;
                }
            }
            if (onlyOne)
            {
                splittedSample[0] = 0;
            }

            return splittedSample;
        }

        /// <summary>
        /// Splits the sample by the node's rule, builds both children with nodeFactory, and
        /// recurses into any child that is not a leaf. Recursion ends when every branch reaches a
        /// single-label or single-sample leaf.
        /// </summary>
        private void makeLeftAndRightNodes(Node node, List<int> sample, List<double[]> data, List<int> givenCategories, Random rnd)
        {
            byte[] sampleSplit = this.splitSample(node, sample, data);
            int nOnes = 0;
            foreach (byte b in sampleSplit)
            {
                if (b > 0)
                {
                    nOnes++;
                }
            }
            List<int> sampleLeft = new List<int>();
            List<int> sampleRight = new List<int>();
            int counter = 0;
            foreach (byte b in sampleSplit)
            {
                if (b > 0)
                {
                    sampleLeft.Add(sample[counter]);
                }
                else
                {
                    sampleRight.Add(sample[counter]);
                }
                counter++;
            }
            node.left = nodeFactory(sampleLeft, data, givenCategories, rnd);
            node.right = nodeFactory(sampleRight, data, givenCategories, rnd);
            if (node.left.category == null)
            {
                makeLeftAndRightNodes(node.left, sampleLeft, data, givenCategories, rnd);
            }
            if (node.right.category == null)
            {
                makeLeftAndRightNodes(node.right, sampleRight, data, givenCategories, rnd);
            }
        }

        /// <summary>
        /// Walks from the given node to a leaf, going left when the value is at or above threshold.
        /// A training vector therefore follows the comparison splitSample applied, except for a
        /// sample that splitSample moved to the other side.
        /// </summary>
        private int? getCategoryFromTree(Node node, double[] vector)
        {
            if (node.category != null)
            {
                return node.category;
            }
            double val = -1;
            if (rfMode == RFmode.Cosine)
            {
                val = this.getCosine(node.cosineClassifier, vector);
            }
            else if (rfMode == RFmode.EucDistGini)
            {
                val = getEucDist(node.meanVecEuc, vector);
            }
            else if ((rfMode == RFmode.Gini) || (rfMode == RFmode.Shannon))
            {
                val = vector[node.selectedFeature];
            }

            if (val >= node.threshold)
            {
                return getCategoryFromTree(node.left, vector);
            }
            else
            {
                return getCategoryFromTree(node.right, vector);
            }
        }

        /// <summary>
        /// Sequential build using every data index as the training set, the default sample and
        /// feature fractions, and an unseeded generator.
        /// </summary>
        public double buildForest(List<double[]> data, List<int> givenCategories, int nNumberOfTrees)
        {
            List<int> trainingSample = new List<int>();
            for (int i = 0; i < data.Count; i++)
            {
                trainingSample.Add(i);
            }
            return this.buildForest(data, givenCategories, nNumberOfTrees, false, 0, 0, trainingSample);
        }

        public double buildForest(List<double[]> data, List<int> givenCategories, int nNumberOfTrees, bool fixedSeed, double inRandomSampleSize, double inRandomFeatureSize)
        {
            List<int> trainingSample = new List<int>();
            for (int i = 0; i < data.Count; i++)
            {
                trainingSample.Add(i);
            }
            return this.buildForest(data, givenCategories, nNumberOfTrees, fixedSeed, inRandomSampleSize, inRandomFeatureSize, trainingSample);
        }

        /// <summary>
        /// Parallel build using every data index, default fractions, no per-class sampling and
        /// random seeds; the out-of-bag outputs are discarded.
        /// </summary>
        public double buildForestParallel(List<double[]> data, List<int> givenCategories, int nNumberOfTrees)
        {
            List<int> trainingSample = new List<int>();
            for (int i = 0; i < data.Count; i++)
            {
                trainingSample.Add(i);
            }

            double[,] outofBagConfusionMatrix, outofBagLabels;
            return this.buildForestParallel(data, givenCategories, nNumberOfTrees, false, 0, 0, null, out outofBagConfusionMatrix, out outofBagLabels, trainingSample);
        }

        public double buildForestParallel(List<double[]> data, List<int> givenCategories, int nNumberOfTrees, bool fixedSeed, double inRandomSampleSize, double inRandomFeatureSize, double[] RFrandomSampleSizePerClass, out double[,] outofBagConfusionMatrix, out double[,] outofBagLabels)
        {
            List<int> trainingSample = new List<int>();
            for (int i = 0; i < data.Count; i++)
            {
                trainingSample.Add(i);
            }
            return this.buildForestParallel(data, givenCategories, nNumberOfTrees, fixedSeed, inRandomSampleSize, inRandomFeatureSize, RFrandomSampleSizePerClass, out outofBagConfusionMatrix, out outofBagLabels, trainingSample);
        }

        /// <summary>
        /// Builds trees one after another with a single shared Random. Seed 1 is used when
        /// fixedSeed is set, so the result can be repeated. After each tree, it votes on every data
        /// index that tree did not draw, including indices outside trainingSample. It returns the
        /// share of all data whose out-of-bag majority vote matches its label.
        /// </summary>
        public double buildForest(List<double[]> data, List<int> givenCategories, int nNumberOfTrees, bool fixedSeed, double inRandomSampleSize, double inRandomFeatureSize, List<int> trainingSample)
        {
            if (nNumberOfTrees <= 0)
            {
                // Zero or a negative value selects the default of 300 trees.
                nNumberOfTrees = 300;
            }

            // Positive fractions overwrite the fields and stay set for later calls, so a value of
            // 0 keeps whatever was set before.
            if (inRandomSampleSize > 0)
            {
                this.randomSampleSize = inRandomSampleSize;
            }

            if (inRandomFeatureSize > 0)
            {
                this.randomFeatureSize = inRandomFeatureSize;
            }

            int sizeOfRandomSample = (int)(this.randomSampleSize * trainingSample.Count);

            // For example, labels {0, 2} give 3 categories; category 1 simply gets no votes.
            this.nCategories = givenCategories.Max() + 1;
            Random rnd = new Random();
            if (fixedSeed)
            {
                rnd = new Random(1);
            }

            int[,] nCategoriesCounter = new int[data.Count, this.nCategories];
            // Any earlier trees are discarded, so each build starts from an empty forest.
            this.treeList.Clear();
            for (int nTrees = 0; nTrees < nNumberOfTrees; nTrees++)
            {
                List<int> RandomSample = getRandomSampleOutOfTrainingSet(sizeOfRandomSample, trainingSample, rnd);

                this.treeList.Add(this.nodeFactory(RandomSample, data, givenCategories, rnd));
                Node currentTree = this.treeList[this.treeList.Count - 1];
                if (currentTree.category == null)
                {
                    this.makeLeftAndRightNodes(currentTree, RandomSample, data, givenCategories, rnd);
                }
                Console.WriteLine("tree {0} ", nTrees);

                for (int i = 0; i < data.Count; i++)
                {
                    if (RandomSample.Contains(i) == false)
                    {
                        int? cat = getCategoryFromTree(currentTree, data[i]);
                        if (cat != null)
                        {
                            nCategoriesCounter[i, cat.Value]++;
                        }
                    }
                }
            }
            Console.WriteLine("done building forest");

            int correct = 0;
            int total = 0;
            // An index that was drawn by every tree has no votes and is counted as category 0.
            // Ties go to the lowest category because the comparison is strict.
            for (int i = 0; i < data.Count; i++)
            {
                int identifiedCategory = 0;
                int maxVal = nCategoriesCounter[i, identifiedCategory];
                for (int j = 0; j < this.nCategories; j++)
                {
                    if (nCategoriesCounter[i, j] > maxVal)
                    {
                        maxVal = nCategoriesCounter[i, j];
                        identifiedCategory = j;
                    }
                }
                if (identifiedCategory == givenCategories[i])
                {
                    correct++;
                }
                total++;
            }
            Console.WriteLine("Total = {0,3}, correct = {1,3}, ratio = {2:f}", total, correct, ((double)correct / (double)total));
            return (double)correct / (double)total;
        }





        /// <summary>
        /// Grows the trees concurrently, one Parallel.For iteration per tree, then tallies the
        /// out-of-bag votes per data index. outofBagLabels holds the voted category and a margin
        /// for each index, and outofBagConfusionMatrix counts voted-against-given pairs. It prints
        /// the matrix and per-category accuracy, and returns the overall out-of-bag ratio.
        /// </summary>
        public double buildForestParallel(List<double[]> data, List<int> givenCategories, int nNumberOfTrees, bool fixedSeed, double inRandomSampleSize, double inRandomFeatureSize, double[] inRandomSampleSizePerClass, out double[,] outofBagConfusionMatrix, out double[,] outofBagLabels, List<int> trainingSample)
        {
            if (nNumberOfTrees <= 0)
            {
                nNumberOfTrees = 300;
            }

            if (inRandomSampleSize > 0)
            {
                this.randomSampleSize = inRandomSampleSize;
            }
            // A null array keeps any per-class fractions set by an earlier call.
            if (inRandomSampleSizePerClass != null)
            {
                this.randomSampleSizePerClass = inRandomSampleSizePerClass;
            }

            if (inRandomFeatureSize > 0)
            {
                this.randomFeatureSize = inRandomFeatureSize;
            }

            int sizeOfRandomSample = (int)(this.randomSampleSize * trainingSample.Count);

            this.nCategories = givenCategories.Max() + 1;

            int[,] nCategoriesCounter = new int[data.Count, this.nCategories];

            // One lock per data index, so trees that vote on different samples do not wait for
            // each other.
            object[] myLocks = new object[data.Count];
            for (int i = 0; i < myLocks.Length; i++)
            {
                myLocks[i] = new object();
            }

            // Padding the list with nulls lets each iteration store its tree at index i, which
            // keeps tree order tied to i rather than to the order in which trees finish.
            this.treeList.Clear();
            for (int nTrees = 0; nTrees < nNumberOfTrees; nTrees++)
            {
                this.treeList.Add(null);
            }
            Parallel.For(0, nNumberOfTrees, i =>
            {
                // Each iteration gets its own Random. With fixedSeed, tree i is seeded with i, so
                // its sample and splits do not depend on which thread runs it.
                Random rnd2 = new Random(Guid.NewGuid().GetHashCode());
                if (fixedSeed)
                {
                    rnd2 = new Random(i);
                }

                List<int> RandomSample;
                // Per-class sampling is used only when the stored fractions match the category
                // count; otherwise the flat sample of sizeOfRandomSample indices is used.
                if ((this.randomSampleSizePerClass != null) && (this.randomSampleSizePerClass.Length == this.nCategories))
                {
                    RandomSample = getRandomSampleOutOfTrainingSet(this.randomSampleSizePerClass, givenCategories, trainingSample, rnd2);
                }
                else
                {
                    RandomSample = getRandomSampleOutOfTrainingSet(sizeOfRandomSample, trainingSample, rnd2);
                }


                this.treeList[i] = this.nodeFactory(RandomSample, data, givenCategories, rnd2);
                Node currentTree = this.treeList[i];
                if (currentTree.category == null)
                {
                    this.makeLeftAndRightNodes(currentTree, RandomSample, data, givenCategories, rnd2);
                }
                for (int j = 0; j < data.Count; j++)
                {
                    if (RandomSample.Contains(j) == false)
                    {
                        int? cat = getCategoryFromTree(currentTree, data[j]);
                        if (cat != null)
                        {
                            lock (myLocks[j])
                            {
                                nCategoriesCounter[j, cat.Value]++;
                            }
                        }
                    }
                }
            });

            Console.WriteLine("done building forest {0} trees", treeList.Count);

            double[,] oobMatrix = new double[this.nCategories, this.nCategories];
            double[,] oobLabels = new double[data.Count, 2];
            int correct = 0;
            int total = 0;
            object myLock = new object();
            Parallel.For(0, data.Count, sampleIndex =>
            {
                int identifiedCategory = 0;
                int bestVal = nCategoriesCounter[sampleIndex, identifiedCategory];
                for (int j = 0; j < this.nCategories; j++)
                {
                    if (nCategoriesCounter[sampleIndex, j] > bestVal)
                    {
                        bestVal = nCategoriesCounter[sampleIndex, j];
                        identifiedCategory = j;
                    }
                }

                // The margin is 1 − second-best / best. For example, votes [10, 4, 1] give
                // category 0 and 1 − 4/10 = 0.6. An index with no votes gets category 0 and margin
                // 0.
                int secondBestVal = 0;
                for (int j = 0; j < this.nCategories; j++)
                {
                    if ((j != identifiedCategory) && (nCategoriesCounter[sampleIndex, j] > secondBestVal))
                    {
                        secondBestVal = nCategoriesCounter[sampleIndex, j];
                    }
                }
                double oobProb = 0;
                if (bestVal > 0)
                {
                    oobProb = 1.0 - (double)secondBestVal / (double)bestVal;
                }
                oobLabels[sampleIndex, 0] = identifiedCategory;
                oobLabels[sampleIndex, 1] = oobProb;

                // correct, total and the shared matrix are updated by many iterations, so all
                // three updates happen under one lock.
                lock (myLock)
                {
                    if (identifiedCategory == givenCategories[sampleIndex])
                    {
                        correct++;
                    }
                    total++;
                    // Rows are the voted category and columns the given label.
                    oobMatrix[identifiedCategory, givenCategories[sampleIndex]]++;
                }
            });
            outofBagConfusionMatrix = oobMatrix;
            outofBagLabels = oobLabels;
            Console.WriteLine("OOB confusion matrix: ");
            for (int i = 0; i < this.nCategories; i++)
            {
                for (int j = 0; j < this.nCategories; j++)
                {
                    Console.Write("{0} \t  ", outofBagConfusionMatrix[i, j]);
                }
                Console.WriteLine();
            }
            double[] categorySum = new double[this.nCategories];
            Console.WriteLine("OOB class accuracy: ");
            // Column sums count the samples per given label, so diagonal / sum is the share of
            // each label voted correctly. A label with no samples gives 0 / 0 and prints NaN.
            for (int i = 0; i < outofBagConfusionMatrix.GetLength(1); i++)
            {
                for (int j = 0; j < outofBagConfusionMatrix.GetLength(0); j++)
                {
                    categorySum[i] += outofBagConfusionMatrix[j, i];
                }
            }
            for (int i = 0; i < outofBagConfusionMatrix.GetLength(0); i++)
            {
                Console.Write("{0}\t", (outofBagConfusionMatrix[i, i] / categorySum[i]).ToString("0.00"));
            }
            Console.WriteLine();
            Console.WriteLine("total {0}  correct {1}  ratio {2}", total, correct, ((double)correct / (double)total).ToString("0.00"));
            Console.WriteLine("---------------------------------------");
            return (double)correct / (double)total;
        }


        public int classify(double[] vector)
        {
            double[] classProbs;
            return this.classify(vector, out classProbs);
        }

        /// <summary>
        /// Counts one vote per tree for the leaf category it reaches. It returns the category with
        /// the most votes, with ties going to the lowest index. classProbs holds each category's
        /// share of votes, for example 30 of 100 trees gives 0.3. With no votes every share stays 0
        /// and category 0 is returned.
        /// </summary>
        public int classify(double[] vector, out double[] classProbs)
        {
            int[] nCategoriesCounter = new int[this.nCategories];
            foreach (Node tree in this.treeList)
            {
                int? cat = getCategoryFromTree(tree, vector);
                if (cat != null)
                {
                    nCategoriesCounter[cat.Value]++;
                }
            }
            int choosenCategory = 0;
            int maxVal = nCategoriesCounter[choosenCategory];
            for (int i = 0; i < this.nCategories; i++)
            {
                if (nCategoriesCounter[i] > maxVal)
                {
                    maxVal = nCategoriesCounter[i];
                    choosenCategory = i;
                }
            }
            classProbs = new double[this.nCategories];
            double totalNodes = nCategoriesCounter.Sum();
            if (totalNodes > 0)
            {
                for (int k = 0; k < this.nCategories; k++)
                {
                    classProbs[k] = nCategoriesCounter[k] / totalNodes;
                }
            }
            return choosenCategory;
        }

        public int classifyParallel(double[] vector)
        {
            double[] classProbs;
            return this.classify(vector, out classProbs);
        }

        /// <summary>
        /// Same vote as classify, but trees are evaluated concurrently, with one lock per category
        /// guarding that category's counter.
        /// </summary>
        public int classifyParallel(double[] vector, out double[] classProbs)
        {
            int[] nCategoriesCounter = new int[this.nCategories];
            object[] myLock = new object[this.nCategories];
            for (int i = 0; i < myLock.Length; i++)
            {
                myLock[i] = new object();
            }
            Parallel.ForEach(this.treeList, (tree) =>
                {
                    int? cat = getCategoryFromTree(tree, vector);
                    if (cat != null)
                    {
                        lock (myLock[cat.Value])
                        {
                            nCategoriesCounter[cat.Value]++;
                        }
                    }
                }
            );

            int choosenCategory = 0;
            int maxVal = nCategoriesCounter[choosenCategory];
            for (int i = 0; i < this.nCategories; i++)
            {
                if (nCategoriesCounter[i] > maxVal)
                {
                    maxVal = nCategoriesCounter[i];
                    choosenCategory = i;
                }
            }
            classProbs = new double[this.nCategories];
            double totalNodes = nCategoriesCounter.Sum();
            if (totalNodes > 0)
            {
                for (int k = 0; k < this.nCategories; k++)
                {
                    classProbs[k] = nCategoriesCounter[k] / totalNodes;
                }
            }
            return choosenCategory;
        }

        /// <summary>
        /// Classifies every index not in trainingSample, prints each result, and returns the share
        /// classified correctly. If every index is in trainingSample, the result is 0 / 0, which is
        /// NaN.
        /// </summary>
        public double performanceOnUnusedSamples(double[][] data, int[] givenCategories, List<int> trainingSample)
        {
            int correct = 0;
            int total = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (trainingSample.Contains(i) == false)
                {
                    int identifiedCategory = this.classify(data[i]);
                    Console.WriteLine("document = {0,3}, identified category = {1,3}, correct category = {2,3}", i, identifiedCategory, givenCategories[i]);
                    if (identifiedCategory == givenCategories[i])
                    {
                        correct++;
                    }
                    total++;
                }
            }
            Console.WriteLine("Total = {0,3}, correct = {1,3}, ratio = {2:f}", total, correct, ((double)correct / (double)total));
            return ((double)correct / (double)total);
        }
    }
}
