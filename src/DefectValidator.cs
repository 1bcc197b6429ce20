/*
 * Checks that the pixels of each cluster form one connected group, counting all eight surrounding
 * pixels as neighbours. Validate floods outward from one pixel of each cluster in waves, using the
 * xj and yj offset tables and the checkList and additions fields, which are cleared at the start
 * of each cluster. A cluster fails when the flood reaches fewer pixels than the cluster holds;
 * empty clusters are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorleTo.DataProcessing
{
    internal class DefectValidator
    {
        /// <summary>
        /// Paired offsets: entry c gives one of the eight neighbours, e.g. c 0 is (x-1, y-1) and c
        /// 7 is (x+1, y+1).
        /// </summary>
        private int[] xj = { -1, 0, 1 , -1, 1, -1, 0, 1 };
        private int[] yj = { - 1, -1, -1, 0, 0, 1, 1, 1 };
        private List<Pixel> additions = new List<Pixel>();
        private List<Pixel> checkList = new List<Pixel>();

        /// <summary>
        /// Returns false at the first disconnected cluster. Example with width 5 and pixels (0,0),
        /// (1,1) and (3,3): (2,2) is absent, so whichever pixel the flood starts from, it cannot
        /// reach all three.
        /// </summary>
        internal bool Validate(List<ClusterDefects> defects)
        {
            foreach(var defect in defects)
            {
                if (defect.Values.Count == 0)
                {
                    continue;
                }

                var exclusionMap = new Dictionary<int, Pixel>();
                checkList.Clear();
                additions.Clear();

                checkList.Add(defect.Values.Values.First());
                bool finished = false;
                while(!finished)
                {
                    bool foundAdditions = false;
                    for (int i = 0; i < checkList.Count; i++)
                    {
                        var currentPixel = checkList[i];
                        for (int c = 0; c < xj.Length; c++)
                        {
                            var xTmp = currentPixel.X + this.xj[c];
                            var yTmp = currentPixel.Y + this.yj[c];
                            if (xTmp >= 0 && xTmp < defect.Width && yTmp >= 0 && yTmp < defect.Height)
                            {
                                // Values is looked up by x + y * Width, the same index used for
                                // exclusionMap.
                                var position = xTmp + (yTmp * defect.Width);
                                if (defect.Values.ContainsKey(position) && !exclusionMap.ContainsKey(position))
                                {
                                    if (!additions.Contains(defect.Values[position]))
                                    {
                                        additions.Add(defect.Values[position]);
                                    }
                                    foundAdditions = true;
                                }
                            }
                        }
                        var checkIndex = currentPixel.X + (defect.Width * currentPixel.Y);
                        // exclusionMap marks visited pixels; its final size is the number reached
                        // from the seed.
                        exclusionMap[checkIndex] = currentPixel;
                    }    
                    
                    checkList.Clear();
                    // The flood stops once a wave finds no unvisited neighbour; otherwise the next
                    // wave scans the newly found pixels.
                    if(!foundAdditions)
                    {
                        finished = true;
                    } 
                    else if (additions.Count != 0)
                    {
                        checkList.AddRange(additions);
                        additions.Clear();
                    }
                }

                if (exclusionMap.Count != defect.Values.Count)
                {
                    return false;
                }
            }

            return true;
        }

    }
}
