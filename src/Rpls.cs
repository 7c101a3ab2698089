/*
 * Runs a partial least squares regression with cross-validation and jackknife estimates, driven by
 * a text file that holds sizes, option flags, the response and the predictor matrix. It overwrites
 * that same file with an error code and labelled result blocks. The constructor parses and
 * validates the input, then calls PLSJAC once or twice. PLSJAC standardizes the data on its first
 * call, loops over leave-out groups and hands each group to CGLS, which builds the PLS dimensions
 * by conjugate gradients and accumulates PRESS, residuals, Mahalanobis terms and running means and
 * variances of the coefficients. Arrays are 1-based, with the N-by-M matrix stored column by
 * column.
 */
namespace TorbeRel
{
    using System;
    using System.IO;

    /// <summary>
    /// All work happens in the constructor. The codes it writes are 4 for a single predictor
    /// column, 5 for bad stored dimensions, 6 for a constant requested without coefficients, 7 for
    /// an unknown leave-out mode, 8 when a training set has no more rows than NPLS, and 9 when NPLS
    /// is not positive.
    /// </summary>
    public class Rpls
    {
        public Rpls(string file)
        {
            int ifail = 0;
            StreamReader reader = new StreamReader(file);
            // The header gives the observation count, predictor count, highest PLS dimension and
            // how many dimensions to store; Convert.ToInt16 throws on values outside the Int16
            // range.
            int N = Convert.ToInt16(reader.ReadLine());
            int M = Convert.ToInt16(reader.ReadLine());
            int NPLS = Convert.ToInt16(reader.ReadLine());
            int NSTOR = Convert.ToInt16(reader.ReadLine());
            // These are the sizes of the predictor matrix and of the coefficient and residual
            // blocks kept per stored dimension; e.g. N=10, M=3, NSTOR=2 gives 30, 6 and 20.
            int sizeData = N * M;
            int sizeBeta = M * NSTOR;
            int sizeResi = N * NSTOR;
            if (NPLS > 0)
            {
                // At least two predictor columns are required, otherwise the result is code 4.
                if (M == 1)
                {
                    ifail = 4;
                }
                else
                {
                    // Stored dimensions must be strictly increasing and within 1..NPLS; previous
                    // starts at 0, so the first must be at least 1. E.g. 2,5 with NPLS=5 passes,
                    // but 3,3 fails with code 5.
                    int previous = 0;
                    int[] ISTOR = new int[NSTOR + 2];
                    for (int i = 1; i <= NSTOR; i++)
                    {
                        int value = Convert.ToInt16(reader.ReadLine());
                        if ((value <= previous) || (value > NPLS))
                        {
                            ifail = 5;
                            reader.Close();
                            WriteIfail(file, ifail);
                            return;
                        }
                        ISTOR[i] = value;
                        previous = value;
                    }
                    // The 0 after the stored dimensions is the sentinel that PLSJAC scans for to
                    // count them, and that CGLS never matches once all stored dimensions are used.
                    ISTOR[NSTOR + 1] = 0;
                    double[] Y = new double[N + 1];
                    for (int j = 1; j <= N; j++)
                    {
                        Y[j] = Convert.ToDouble(reader.ReadLine());
                    }
                    // The predictor matrix is read column after column, so value (i, j) sits at
                    // DATA[(j-1)*N + i].
                    double[] DATA = new double[sizeData + 1];
                    for (int k = 1; k <= sizeData; k++)
                    {
                        DATA[k] = Convert.ToDouble(reader.ReadLine());
                    }
                    // Flag arrays are 1-based. In PLSJAC and CGLS, slot 1 enables residuals, 2
                    // coefficient means, 3 their variances and 4 per-dimension direction means.
                    // Slots 5 (Mahalanobis output), 6 (constants) and 7 (TNORM scaling) are only
                    // read here. LSTOR drives the cross-validated fit; LJACK drives the full-data
                    // or two-group fit.
                    bool[] LSTOR = new bool[8];
                    bool[] LJACK = new bool[5];
                    bool JACK = false;
                    // FIXDIM is the case where the single stored dimension equals NPLS; PRESS,
                    // coefficients and a packed covariance are then kept for NPLS alone.
                    bool FIXDIM = (NSTOR == 1) && (ISTOR[1] == NPLS);
                    // The first option requests per-dimension coefficients. They are only computed
                    // in the full-data or two-group fit, so LSTOR[4] stays off and JACK forces
                    // that extra fit.
                    int option = Convert.ToInt16(reader.ReadLine());
                    if (option == 0)
                    {
                        LSTOR[4] = LJACK[4] = false;
                    }
                    else
                    {
                        LSTOR[4] = false;
                        JACK = true;
                        LJACK[4] = true;
                    }
                    // The second option turns on TNORM rescaling and also forces the full-data
                    // fit.
                    option = Convert.ToInt16(reader.ReadLine());
                    if (option == 0)
                    {
                        LSTOR[7] = false;
                    }
                    else
                    {
                        LSTOR[7] = true;
                        JACK = true;
                    }
                    // The third option requests coefficient estimates; nBeta grows from one dummy
                    // slot to M per stored dimension.
                    option = Convert.ToInt16(reader.ReadLine());
                    int nBeta = 1;
                    if (option == 0)
                    {
                        LSTOR[2] = false;
                    }
                    else
                    {
                        LSTOR[2] = true;
                        nBeta = sizeBeta;
                    }
                    // The fourth option requests coefficient variances. FIXDIM keeps a packed
                    // lower triangle of the M-by-M covariance (M=3 gives 6 entries); otherwise
                    // there is one variance per coefficient.
                    option = Convert.ToInt16(reader.ReadLine());
                    int nVarbet = 1;
                    if (option == 0)
                    {
                        LSTOR[3] = false;
                    }
                    else
                    {
                        LSTOR[3] = true;
                        nVarbet = FIXDIM ? ((M * (M + 1)) / 2) : sizeBeta;
                    }
                    option = Convert.ToInt16(reader.ReadLine());
                    if (option == 0)
                    {
                        LSTOR[6] = false;
                    }
                    else
                    {
                        LSTOR[6] = true;
                    }
                    // A constant is built from the coefficients, so asking for it without them
                    // gives code 6.
                    if (LSTOR[6] && !LSTOR[2])
                    {
                        ifail = 6;
                    }
                    else
                    {
                        // Leave-out mode 1 reads a group size, and a value equal to N reads one
                        // group label per observation; anything else is code 7. With N=1 the value
                        // 1 takes the group-size path.
                        int nLeave = Convert.ToInt16(reader.ReadLine());
                        int[] ILEAV = new int[N + 1];
                        int nGroups = 1;
                        if (nLeave == 1)
                        {
                            int groupSize = Convert.ToInt16(reader.ReadLine());
                            // A group size of 0 puts every observation in group 1, which PLSJAC
                            // fits once on all data.
                            if (groupSize == 0)
                            {
                                for (int i = 1; i <= N; i++)
                                {
                                    ILEAV[i] = 1;
                                }
                            }
                            else
                            {
                                // Consecutive blocks get label ceil(i / groupSize) by integer
                                // division; e.g. N=10, groupSize=3 gives 1,1,1,2,2,2,3,3,3,4, and
                                // nGroups is 10/3=3 rounded up to 4.
                                int shift = groupSize - 1;
                                for (int i = 1; i <= N; i++)
                                {
                                    ILEAV[i] = (i + shift) / groupSize;
                                }
                                nGroups = N / groupSize;
                                if (N > (nGroups * groupSize))
                                {
                                    nGroups++;
                                }
                            }
                        }
                        else if (nLeave == N)
                        {
                            // nGroups becomes the largest label read, not the count of distinct
                            // labels, so a maximum label of 2 routes to the two-group branch
                            // below.
                            nGroups = 1;
                            for (int i = 1; i <= N; i++)
                            {
                                int group = Convert.ToInt16(reader.ReadLine());
                                ILEAV[i] = group;
                                nGroups = Math.Max(nGroups, group);
                            }
                        }
                        else
                        {
                            ifail = 7;
                            reader.Close();
                            WriteIfail(file, ifail);
                            return;
                        }
                        // The sixth option stores residuals (N per stored dimension); the seventh
                        // writes the Mahalanobis terms.
                        option = Convert.ToInt16(reader.ReadLine());
                        int nResi;
                        if (option == 0)
                        {
                            LSTOR[1] = false;
                            nResi = 1;
                        }
                        else
                        {
                            LSTOR[1] = true;
                            nResi = sizeResi;
                        }
                        option = Convert.ToInt16(reader.ReadLine());
                        if (option == 0)
                        {
                            LSTOR[5] = false;
                        }
                        else
                        {
                            LSTOR[5] = true;
                        }
                        // All input has been read; the same file is reopened for output further
                        // down.
                        reader.Close();
                        bool PRECIS = false;
                        // With more than two groups and coefficients requested, a full-data fit
                        // into BETAJ is added so the jackknife estimate can be formed at output.
                        if ((nGroups > 2) && LSTOR[2])
                        {
                            JACK = true;
                            LJACK[2] = true;
                        }
                        else
                        {
                            LJACK[2] = false;
                        }
                        // VMEA and VSD have an extra slot M+1 for the response's mean and scale.
                        // Every array has an unused slot 0.
                        double[] VMEA = new double[M + 2];
                        double[] VSD = new double[M + 2];
                        double[] PRESS = new double[NPLS + 1];
                        // BETA is full size when only variances are wanted, because UPDMV always
                        // writes the running mean into it. VARBET shrinks to M slots when only
                        // coefficients are wanted, because UPDMV then reuses one block as scratch.
                        double[] BETA = (LSTOR[3] && !LSTOR[2]) ? new double[sizeBeta + 1] : new double[nBeta + 1];
                        double[] VARBET = (LSTOR[2] && !LSTOR[3]) ? new double[M + 1] : new double[nVarbet + 1];
                        // COEF holds M entries per PLS dimension. COEFJ has only two slots, which
                        // is enough because LSTOR[4] is always off when it is passed.
                        double[] COEF = new double[(M * NPLS) + 1];
                        double[] RESI = new double[nResi + 1];
                        double[] DMAHA = new double[N + 1];
                        double[] TT = new double[2];
                        double[] TNORM = new double[NPLS + 1];
                        double[] ALFA = new double[NPLS + 1];
                        double[] R = new double[N + 1];
                        double[] T = new double[N + 1];
                        double[] B = new double[M + 1];
                        double[] G = new double[M + 1];
                        double[] D = new double[M + 1];
                        double[] X = new double[sizeData + 1];
                        double[] GS = new double[2];
                        double[] COEFJ = new double[2];
                        double[] S = new double[M + 1];
                        // LOUT receives the held-out observation indices of the current group.
                        // IGROUP receives the sorted observation order and finally the group
                        // count.
                        int[] LOUT = new int[N + 1];
                        int[] IGROUP = new int[N + 1];
                        double[] BETAJ = new double[sizeBeta + 1];
                        int nOut = 0;
                        for (int i = 1; i <= sizeData; i++)
                        {
                            X[i] = DATA[i];
                        }
                        // Two groups mean a train/test split when labels 1 and 2 are both present:
                        // label-2 rows are held out once, the fit uses LJACK copies of the storage
                        // flags, and no jackknife is done.
                        if (nGroups == 2)
                        {
                            LJACK[1] = LSTOR[1];
                            LJACK[2] = LSTOR[2];
                            LJACK[3] = LSTOR[3];
                            JACK = false;
                            // This call also standardizes Y and DATA in place and fills VMEA and
                            // VSD, since VSD[1] is still zero.
                            PLSJAC(ref ILEAV, ref FIXDIM, ref PRECIS, ref NPLS, ref ISTOR, ref LJACK, ref N, ref M, ref Y, ref DATA, ref VMEA, ref VSD, ref PRESS, ref BETA, ref VARBET, ref COEF, ref RESI, ref DMAHA, ref TT, ref TNORM, ref ALFA, ref R, ref T, ref B, ref G, ref D, ref X, ref GS, ref S, ref LOUT, ref IGROUP, ref ifail);
                            if (ifail == 8)
                            {
                                WriteIfail(file, ifail);
                                return;
                            }
                            // LOUT now lists the held-out rows and its freshly zeroed tail marks
                            // their end, so nOut counts the leading nonzero entries (N if none is
                            // zero).
                            int h;
                            for (h = 1; h <= N; h++)
                            {
                                if (LOUT[h] == 0)
                                {
                                    break;
                                }
                            }
                            nOut = h - 1;
                            int nIn = N - nOut;
                            double sum;
                            // Each standardized DATA column sums to 0, so the training mean in
                            // standardized units is -sum/nIn. Adding VSD times that to the full
                            // mean gives the training mean in original units: full mean 10, VSD 2,
                            // held-out sum 3 and nIn 6 give 10 - 2*0.5 = 9.
                            for (int w = 1; w <= M; w++)
                            {
                                sum = 0.0;
                                int offset = N * (w - 1);
                                for (h = 1; h <= nOut; h++)
                                {
                                    sum += DATA[offset + LOUT[h]];
                                }
                                sum /= Convert.ToDouble(nIn);
                                VMEA[w] -= (VSD[w] * sum);
                            }
                            sum = 0.0;
                            for (h = 1; h <= nOut; h++)
                            {
                                sum += Y[LOUT[h]];
                            }
                            VMEA[M + 1] -= (VSD[M + 1] * sum / Convert.ToDouble(nIn));
                            // factor is the training rows' centered sum of squares of standardized
                            // y. The total is 1; removing the held-out squares (deviation terms
                            // plus sum²/nOut) and the training-mean term sum²/nIn leaves it.
                            double mean = sum / Convert.ToDouble(nOut);
                            double factor = 1.0;
                            for (h = 1; h <= nOut; h++)
                            {
                                double dev = Y[LOUT[h]] - mean;
                                factor -= (dev * dev);
                            }
                            factor -= (sum * sum * ((1.0 / Convert.ToDouble(nIn)) + (1.0 / Convert.ToDouble(nOut))));
                            double scale = 1.0 / factor;
                            // TNORM is rescaled by 1/factor; kept coefficients take its square
                            // root.
                            if (LSTOR[7])
                            {
                                for (h = 1; h <= NPLS; h++)
                                {
                                    TNORM[h] *= scale;
                                }
                            }
                            if (LJACK[4])
                            {
                                int nCoef = M * NPLS;
                                scale = Math.Sqrt(scale);
                                for (h = 1; h <= nCoef; h++)
                                {
                                    COEF[h] *= scale;
                                }
                            }
                        }
                        else
                        {
                            // Otherwise an optional full-data fit (every row in group 1, no
                            // residuals or variances) fills BETAJ and COEF. The cross-validated
                            // fit with the caller's LSTOR then fills BETA, VARBET, PRESS, RESI and
                            // DMAHA. Whichever call runs first standardizes DATA and Y; the other
                            // skips MEAVAR and reuses VMEA and VSD.
                            if (JACK)
                            {
                                int[] ALLIN = new int[N + 1];
                                for (int i = 1; i <= N; i++)
                                {
                                    ALLIN[i] = 1;
                                }
                                LJACK[1] = false;
                                LJACK[3] = false;
                                PLSJAC(ref ALLIN, ref FIXDIM, ref PRECIS, ref NPLS, ref ISTOR, ref LJACK, ref N, ref M, ref Y, ref DATA, ref VMEA, ref VSD, ref PRESS, ref BETAJ, ref VARBET, ref COEF, ref RESI, ref DMAHA, ref TT, ref TNORM, ref ALFA, ref R, ref T, ref B, ref G, ref D, ref X, ref GS, ref S, ref LOUT, ref IGROUP, ref ifail);
                                if (ifail == 8)
                                {
                                    WriteIfail(file, ifail);
                                    return;
                                }
                            }
                            // An ifail of 8 from this call still leads to the full output below,
                            // with 8 written as its code.
                            PLSJAC(ref ILEAV, ref FIXDIM, ref PRECIS, ref NPLS, ref ISTOR, ref LSTOR, ref N, ref M, ref Y, ref DATA, ref VMEA, ref VSD, ref PRESS, ref BETA, ref VARBET, ref COEFJ, ref RESI, ref DMAHA, ref TT, ref TNORM, ref ALFA, ref R, ref T, ref B, ref G, ref D, ref X, ref GS, ref S, ref LOUT, ref IGROUP, ref ifail);
                        }
                        // The output overwrites the input file, and each block of values is
                        // followed by a label line such as ":  Press".
                        StreamWriter writer = new StreamWriter(file);
                        writer.WriteLine(ifail);
                        writer.WriteLine(":  Ifail");
                        // PRESS becomes a mean squared prediction error in y units: the
                        // standardized sum times VSD² divided by the number of predicted rows
                        // (held-out count for two groups, N otherwise). E.g. sum 0.5, VSD 4, N 10
                        // gives 0.8.
                        int nPress;
                        if (nGroups == 2)
                        {
                            nPress = nOut;
                        }
                        else
                        {
                            nPress = N;
                        }
                        double pressScale = VSD[M + 1];
                        pressScale = (pressScale * pressScale) / Convert.ToDouble(nPress);
                        for (int L = 1; L <= NPLS; L++)
                        {
                            writer.WriteLine(PRESS[L] * pressScale);
                            // With FIXDIM only PRESS[1] was accumulated, so only it is written.
                            if (FIXDIM)
                            {
                                break;
                            }
                        }
                        writer.WriteLine(":  Press");
                        // Residuals come already in y units, N values per stored dimension, with
                        // each block labelled.
                        if (LSTOR[1])
                        {
                            int count = 0;
                            for (int L = 1; L <= sizeResi; L++)
                            {
                                writer.WriteLine(RESI[L]);
                                count++;
                                if (count == N)
                                {
                                    writer.WriteLine(":  Residu");
                                    count = 0;
                                }
                            }
                        }
                        if (LSTOR[5])
                        {
                            for (int L = 1; L <= N; L++)
                            {
                                writer.WriteLine(DMAHA[L]);
                            }
                            writer.WriteLine(":  Mahalanobis");
                        }
                        // The jackknife estimate is nGroups times the full-data coefficient minus
                        // nGroups-1 times the mean of the leave-group-out coefficients; e.g. G=5,
                        // full 2.0, mean 2.1 gives 10 - 8.4 = 1.6.
                        if (JACK && LJACK[2])
                        {
                            double groups = Convert.ToDouble(nGroups);
                            int count = 0;
                            for (int L = 1; L <= nBeta; L++)
                            {
                                writer.WriteLine(groups * BETAJ[L] - ((groups - 1.0) * BETA[L]));
                                count++;
                                if (count == M)
                                {
                                    writer.WriteLine(":  Beta");
                                    count = 0;
                                }
                            }
                        }
                        else if (LSTOR[2])
                        {
                            // Without the jackknife, BETA is the mean over the group fits, or the
                            // single fit; infinite values print as NaN.
                            int count = 0;
                            for (int L = 1; L <= nBeta; L++)
                            {
                                if (double.IsInfinity(BETA[L]))
                                {
                                    writer.WriteLine("NaN");
                                }
                                else
                                {
                                    writer.WriteLine(BETA[L]);
                                }
                                count++;
                                if (count == M)
                                {
                                    writer.WriteLine(":  Beta");
                                    count = 0;
                                }
                            }
                        }
                        if (LSTOR[3])
                        {
                            int count = 0;
                            // Variances print M per label, or the whole packed triangle under one
                            // label with FIXDIM. With two or fewer groups only NaN placeholders
                            // are written, since a single fit gives no spread.
                            int perLine = FIXDIM ? nVarbet : M;
                            if (nGroups > 2)
                            {
                                for (int L = 1; L <= nVarbet; L++)
                                {
                                    writer.WriteLine(VARBET[L]);
                                    count++;
                                    if (count == perLine)
                                    {
                                        writer.WriteLine(":  Varbeta");
                                        count = 0;
                                    }
                                }
                            }
                            else
                            {
                                for (int L = 1; L <= nVarbet; L++)
                                {
                                    writer.WriteLine("NaN");
                                    count++;
                                    if (count == perLine)
                                    {
                                        writer.WriteLine(":  Varbeta");
                                        count = 0;
                                    }
                                }
                            }
                        }
                        if (LSTOR[6])
                        {
                            if (nGroups <= 2)
                            {
                                // offset starts at -M so the first stored block is read from
                                // offset 0.
                                int offset = -M;
                                for (int O = 1; O <= NSTOR; O++)
                                {
                                    offset += M;
                                    // The constant is the y mean minus each coefficient times its
                                    // x mean, using training means after the two-group adjustment.
                                    // More than two groups give NaN.
                                    double constant = VMEA[M + 1];
                                    for (int c = 1; c <= M; c++)
                                    {
                                        constant -= (BETA[offset + c] * VMEA[c]);
                                    }
                                    writer.WriteLine(constant);
                                }
                            }
                            else
                            {
                                for (int L = 1; L <= NSTOR; L++)
                                {
                                    writer.WriteLine("NaN");
                                }
                            }
                            writer.WriteLine(":  Constant");
                        }
                        // Per-dimension coefficients are written M per PLS dimension, each block
                        // labelled.
                        if (LJACK[4])
                        {
                            int nCoef = M * NPLS;
                            int count = 0;
                            for (int L = 1; L <= nCoef; L++)
                            {
                                if (double.IsInfinity(COEF[L]))
                                {
                                    writer.WriteLine("NaN");
                                }
                                else
                                {
                                    writer.WriteLine(COEF[L]);
                                }
                                count++;
                                if (count == M)
                                {
                                    writer.WriteLine(":  Coefficients");
                                    count = 0;
                                }
                            }
                        }
                        writer.Close();
                        return;
                    }
                }
            }
            else
            {
                ifail = 9;
            }
            // Error paths close the reader and leave only the code in the file.
            reader.Close();
            WriteIfail(file, ifail);
        }

        /// <summary>
        /// Overwrites the file with just the error code and its label line.
        /// </summary>
        private static void WriteIfail(string file, int ifail)
        {
            StreamWriter writer = new StreamWriter(file);
            writer.WriteLine(ifail);
            writer.WriteLine(":  Ifail");
            writer.Close();
        }

        /// <summary>
        /// Fits PLS once per leave-out group. Groups go by descending label; each group's rows are
        /// held out, y and X are re-centered on the remaining rows, and CGLS accumulates results
        /// with SUM counting the fits. Afterwards coefficients, variances, per-dimension
        /// coefficients, ALFA and residuals are converted from standardized to original units.
        /// IFAIL 8 returns early, and the group count is left in IGROUP[1].
        /// </summary>
        private void PLSJAC(ref int[] ILEAV, ref bool FIXDIM, ref bool PRECIS, ref int NPLS, ref int[] ISTOR, ref bool[] LSTOR, ref int N, ref int M, ref double[] Y, ref double[] DATA, ref double[] VMEA, ref double[] VSD, ref double[] PRESS, ref double[] BETA, ref double[] VARBET, ref double[] COEF, ref double[] RESI, ref double[] DMAHA, ref double[] TT, ref double[] TNORM, ref double[] ALFA, ref double[] R, ref double[] T, ref double[] B, ref double[] G, ref double[] D, ref double[] X, ref double[] GS, ref double[] S, ref int[] LOUT, ref int[] IGROUP, ref int IFAIL)
        {
            double one = 1.0;
            double zero = 0.0;
            double SUMWT = 0.0;
            int offset = 0;
            int group = 0;
            int nGroups = 0;
            int nOut = 0;
            int next = 0;
            int k = 0;
            // Counts stored dimensions up to the first nonpositive entry; the caller's trailing 0
            // guarantees the loop ends.
            do
            {
                k++;
            }
            while (ISTOR[k] > 0);
            int nStor = k - 1;
            bool TESTSE = false;
            // VSD is zero only before the first standardization of these arrays, so MEAVAR runs
            // once per data set; the response's scale and mean go to slot M+1.
            if ((one + VSD[1]) == one)
            {
                MEAVAR(ref DATA, ref VSD, ref VMEA, ref N, M, ref SUMWT);
                double[] SS = new double[2];
                double[] VMEAN = new double[2];
                MEAVAR(ref Y, ref SS, ref VMEAN, ref N, 1, ref SUMWT);
                VSD[(M + 1)] = SS[1];
                VMEA[(M + 1)] = VMEAN[1];
            }
            // FIXDIM uses a packed M(M+1)/2 covariance and a single PRESS entry. Otherwise there
            // are M entries per stored dimension and one PRESS per dimension. BETA is zeroed even
            // for variances alone, because the running-mean updates write into it.
            if (FIXDIM)
            {
                ISTOR[1] = NPLS;
                nStor = 1;
                if (LSTOR[2] || LSTOR[3])
                    INIT(ref BETA, M, zero);
                if (LSTOR[3])
                    INIT(ref VARBET, (M * (M + 1)) / 2, zero);
                INITF(ref PRESS, 1, 0.0);
            }
            else
            {
                if (nStor > 0)
                {
                    if (LSTOR[2] || LSTOR[3])
                        INIT(ref BETA, (M * nStor), zero);
                    if (LSTOR[3])
                        INIT(ref VARBET, (M * nStor), zero);
                }
                INITF(ref PRESS, NPLS, 0.0);
            }
            double SUM = 0.0;
            // DMAHA is accumulated on every call, whether or not it is written out.
            INITF(ref DMAHA, N, 0.0);
            if (LSTOR[4])
                INITF(ref COEF, (M * NPLS), 0.0);
            // IGROUP gets observation indices sorted by descending group label, ties by ascending
            // index, so each group's rows form one contiguous run.
            ORDER(N, ref ILEAV, ref IGROUP);
            bool oneRun = false;
            // When all labels are equal there is one fit on all rows with nothing held out (nOut
            // 0); this is also the full-data fit used by the jackknife.
            if (ILEAV[IGROUP[1]] == ILEAV[IGROUP[N]])
            {
                nOut = 0;
                nGroups = 1;
                next = N + 1;
                oneRun = true;
            }
            else if (ILEAV[IGROUP[1]] == 2 && ILEAV[IGROUP[N]] == 1)
            {
                // Labels exactly 2 and 1 give one train/test fit holding out the label-2 rows,
                // which sort first. TESTSE makes CGLS give residuals and Mahalanobis terms for all
                // rows but score PRESS on the held-out rows.
                TESTSE = true;
                nGroups = 2;
                next = N + 1;
                group = ILEAV[IGROUP[1]];
                LOUT[1] = IGROUP[1];
                nOut = 1;
                for (k = 2; k <= N; k++)
                {
                    if (ILEAV[IGROUP[k]] != group)
                    {
                        break;
                    }
                    nOut++;
                    LOUT[nOut] = IGROUP[k];
                }
                oneRun = true;
            }
            // Otherwise each pass takes the next run of equal labels in IGROUP as the held-out
            // set; next ends one past the run and becomes the next start.
            int first = 1;
            while (oneRun || first <= N)
            {
                if (!oneRun)
                {
                    nGroups++;
                    group = ILEAV[IGROUP[first]];
                    LOUT[1] = IGROUP[first];
                    nOut = 1;
                    for (next = first + 1; next <= N; next++)
                    {
                        if (ILEAV[IGROUP[next]] != group)
                        {
                            break;
                        }
                        nOut++;
                        LOUT[nOut] = IGROUP[next];
                    }
                }
                oneRun = false;
                first = next;
                // Each training set needs more than NPLS rows; e.g. N=10 with NPLS=3 allows at
                // most 6 rows held out.
                if ((N - nOut) <= NPLS)
                {
                    IFAIL = 8;
                    return;
                }
                // Centers y and rescales each X column on the training rows only, keeping each
                // column's scale in S, then counts this fit in SUM for the running means.
                CENOUT(N, Y, ref R, LOUT, nOut);
                for (int j = 1; j <= M; j++)
                {
                    offset = ((j - 1) * N) + 1;
                    double sd = S[j];
                    STAOUT(N, DATA, ref X, ref sd, LOUT, nOut, offset);
                    S[j] = sd;
                }
                SUM += one;
                CGLS(ref NPLS, ref ISTOR, ref LSTOR, ref N, ref R, ref T, ref M, ref B, ref G, ref D, ref X, ref FIXDIM, ref PRECIS, ref TESTSE, ref PRESS, ref BETA, ref VARBET, ref COEF, ref RESI, ref DMAHA, ref TT, ref TNORM, ref ALFA, ref GS, ref S, ref SUM, ref LOUT, ref nOut);
            }
            double groups;
            if (FIXDIM)
            {
                groups = Convert.ToDouble(nGroups);
                if (LSTOR[2] || LSTOR[3])
                {
                    offset = 0;
                    for (int j = 1; j <= M; j++)
                    {
                        // Coefficients were fitted for standardized y and X, so the original-unit
                        // coefficient is b * sd_y / sd_x.
                        BETA[j] = BETA[j] * VSD[M + 1] / VSD[j];
                        if (LSTOR[3])
                        {
                            for (int i = 1; i <= j; i++)
                            {
                                offset++;
                                // The jackknife covariance is (G-1)/G times the summed
                                // cross-product deviations, converted by sd_y² / (sd_i sd_j).
                                // offset walks the packed triangle in the same (j, i ≤ j) order
                                // UPDMC filled it.
                                VARBET[offset] = ((groups - one) / groups) * VARBET[offset] / VSD[i] * VSD[M + 1] * VSD[M + 1] / VSD[j];
                            }
                        }
                    }
                }
            }
            else
            {
                groups = Convert.ToDouble(nGroups);
                if (LSTOR[2] || LSTOR[3])
                {
                    for (int K = 1; K <= nStor; K++)
                    {
                        offset = ((K - 1) * M);
                        for (int j = 1; j <= M; j++)
                        {
                            BETA[offset + j] = BETA[offset + j] * VSD[M + 1] / VSD[j];
                        }
                    }
                }
                if (LSTOR[3])
                {
                    for (int K = 1; K <= nStor; K++)
                    {
                        offset = ((K - 1) * M);
                        for (int j = 1; j <= M; j++)
                        {
                            // Variances take (G-1)/G times the summed squared deviations, scaled
                            // by (sd_y / sd_j)².
                            VARBET[offset + j] = ((((groups - one) / groups) * VARBET[offset + j]) * (VSD[M + 1] / VSD[j])) * (VSD[M + 1] / VSD[j]);
                        }
                    }
                }
            }
            if (LSTOR[4])
            {
                for (int K = 1; K <= NPLS; K++)
                {
                    offset = ((K - 1) * M);
                    for (int j = 1; j <= M; j++)
                    {
                        // Per-dimension coefficient means are only divided by sd_x, which leaves
                        // them on the standardized y scale.
                        COEF[offset + j] /= VSD[j];
                    }
                }
            }
            for (int K = 1; K <= NPLS; K++)
            {
                // Step lengths are converted to y units.
                ALFA[K] = ALFA[K] * VSD[M + 1];
            }
            if (LSTOR[1])
            {
                double scale = VSD[M + 1];
                for (int K = 1; K <= nStor; K++)
                {
                    offset = ((K - 1) * N);
                    for (int i = 1; i <= N; i++)
                    {
                        RESI[offset + i] *= scale;
                    }
                }
            }
            // The group count is returned in IGROUP[1], overwriting the first ordered index.
            IGROUP[1] = nGroups;
        }

        /// <summary>
        /// Computes each column's mean and the square root of its summed squared deviations (not
        /// divided by N) in one pass, using mean += dev/k and SS += dev²(1 - 1/k). It then
        /// standardizes in place so each column has mean 0 and sum of squares 1; e.g. 1,2,3 gives
        /// mean 2, scale sqrt(2), values -0.707, 0, 0.707.
        /// </summary>
        private void MEAVAR(ref double[] X, ref double[] SS, ref double[] VMEAN, ref int N, int M, ref double SUMWT)
        {
            double zero = 0.0;
            double tiny = 1E-20;
            double weight = 1.0;
            for (int j = 1; j <= M; j++)
            {
                VMEAN[j] = zero;
                SS[j] = zero;
            }
            SUMWT = zero;
            for (int i = 1; i <= N; i++)
            {
                SUMWT = SUMWT + weight;
                double fraction = weight / SUMWT;
                // pos starts one column before row i, so the first += N lands in column 1.
                int pos = -N + i;
                for (int j = 1; j <= M; j++)
                {
                    pos += N;
                    double dev = X[pos] - VMEAN[j];
                    double square = dev * dev * weight;
                    SS[j] = SS[j] + square - square * fraction;
                    VMEAN[j] = VMEAN[j] + dev * fraction;
                }
            }
            int index = 0;
            for (int j = 1; j <= M; j++)
            {
                // A constant column gives SS 0; it is replaced by 1e-20 (scale 1e-10) so the
                // division stays finite.
                if (SS[j] <= zero)
                    SS[j] = tiny;
                SS[j] = Math.Sqrt(SS[j]);
                for (int i = 1; i <= N; i++)
                {
                    index++;
                    X[index] = (X[index] - VMEAN[j]) / SS[j];
                }
            }
        }

        /// <summary>
        /// Keeps a running mean of D/S in COEF[startIndex..startIndex+M-1], with SUM the number of
        /// fits so far: mean += (value - mean) / SUM.
        /// </summary>
        private void UPDM(ref double[] VM, double[] Y, double[] SD, int M, double SUM, int startIndex)
        {
            double diff = 0.0;
            for (int index = 1; index <= M; index++)
            {
                var vmIndex = startIndex - 1 + index;
                diff = Y[index] / SD[index] - VM[vmIndex];
                VM[vmIndex] = VM[vmIndex] + diff / SUM;
            }
        }

        /// <summary>
        /// Keeps a running mean of B/S in VM and a running sum of cross-products of deviations in
        /// SSP, packed row by row as (1,1),(2,1),(2,2),(3,1),... WORK holds this fit's deviations
        /// from the old means, and each product is scaled by (SUM-1)/SUM as the one-pass update
        /// requires.
        /// </summary>
        private void UPDMC(ref double[] SSP, ref double[] VM, double[] Y, double[] SD, int M, double SUM, double[] WORK)
        {
            double product = 0.0;
            double diff = 0.0;
            int pos = 0;
            for (int i = 1; i <= M; i++)
            {
                WORK[i] = Y[i] / SD[i] - VM[i];
                diff = WORK[i];
                for (int j = 1; j <= i; j++)
                {
                    ++pos;
                    product = diff * WORK[j];
                    SSP[pos] = SSP[pos] + product - product / SUM;
                }
                VM[i] = VM[i] + diff / SUM;
            }
        }

        /// <summary>
        /// Diagonal-only version: the running mean goes into VM and the running sum of squared
        /// deviations into S, at separate offsets. E.g. values 1 then 3 give mean 1, S 0, then mean
        /// 2, S 2.
        /// </summary>
        private void UPDMV(ref double[] S, ref double[] VM, double[] Y, double[] SD, ref int M, ref double SUM, int startS, int startVM)
        {
            double diff = 0.0;
            double square = 0.0;
            for (int index = 1; index <= M; index++)
            {
                var vmIndex = startVM - 1 + index;
                var sIndex = startS - 1 + index;
                diff = Y[index] / SD[index] - VM[vmIndex];
                square = diff * diff;
                VM[vmIndex] = VM[vmIndex] + diff / SUM;
                S[sIndex] = S[sIndex] + square - square / SUM;
            }
        }

        /// <summary>
        /// Computes B = Xᵀ Y over training rows only, as the full dot product minus the held-out
        /// rows' terms; each listed index is subtracted once per appearance.
        /// </summary>
        private void YXMULT(ref double[] B, double[] X, double[] Y, int N, int M, int[] LOUT, int NL)
        {
            double sum = 0.0;
            int pos = 0;
            int i;
            for (int j = 1; j <= M; j++)
            {
                sum = 0.0;
                pos = N * (j - 1);
                for (i = 1; i <= NL; i++)
                {
                    sum -= X[pos + LOUT[i]] * Y[LOUT[i]];
                }
                for (i = 1; i <= N; i++)
                {
                    pos++;
                    sum += X[pos] * Y[i];
                }
                B[j] = sum;
            }
        }

        /// <summary>
        /// Computes Y = X B for all N rows, including held-out ones, which gives their predictions.
        /// </summary>
        private void XBMULT(ref double[] Y, double[] X, double[] B, int N, int M)
        {
            double sum = 0.0;
            int pos = 0;
            for (int i = 1; i <= N; i++)
            {
                sum = 0.0;
                pos = i;
                for (int j = 1; j <= M; j++)
                {
                    sum += X[pos] * B[j];
                    pos += N;
                }
                Y[i] = sum;
            }
        }

        /// <summary>
        /// Centers standardized y on the training mean. The full y sums to 0, so the training mean
        /// is -(held-out sum)/(N-NL); e.g. a held-out sum of 1.2 with 6 training rows adds 0.2 to
        /// every row. With NL 0, R equals Y.
        /// </summary>
        private void CENOUT(int N, double[] Y, ref double[] R, int[] LOUT, int NL)
        {
            double mean = 0.0;
            for (int index = 1; index <= NL; index++)
            {
                mean += Y[LOUT[index]];
            }
            mean /= Convert.ToDouble(N - NL);
            for (int index = 1; index <= N; index++)
            {
                R[index] = Y[index] + mean;
            }
        }

        /// <summary>
        /// Applies the same shift to one X column starting at startYR, then divides by the training
        /// rows' centered norm. A standardized column has sum 0 and sum of squares 1, so the
        /// shifted squares over all rows total 1 + N·mean², and removing the held-out rows leaves
        /// the training part. A norm near zero falls back to 1.
        /// </summary>
        private void STAOUT(int N, double[] Y, ref double[] R, ref double S, int[] LOUT, int NL, int startYR)
        {
            double one = 1.0;
            double mean = 0.0;
            int index;
            for (index = 1; index <= NL; index++)
            {
                mean += Y[startYR - 1 + LOUT[index]];
            }
            mean /= ((N - NL));
            S = 0.0;
            double value = 0.0;
            for (index = 1; index <= NL; index++)
            {
                value = Y[startYR - 1 + LOUT[index]] + mean;
                S = S + value * value;
            }
            S = one + N * mean * mean - S;
            if (S + one <= one)
                S = one;
            S = Math.Sqrt(S);
            for (index = 1; index <= N; index++)
            {
                R[startYR - 1 + index] = (Y[startYR - 1 + index] + mean) / S;
            }
        }

        /// <summary>
        /// Sets entries 1..N to VAL and leaves slot 0 untouched.
        /// </summary>
        private void INIT(ref double[] X, int N, double VAL)
        {
            for (int index = 1; index <= N; index++)
            {
                X[index] = VAL;
            }
        }

        private void INITF(ref double[] X, int N, double VAL)
        {
            for (int index = 1; index <= N; index++)
            {
                X[index] = VAL;
            }
        }

        /// <summary>
        /// Returns the squared norm over rows 1..N minus the squares of the listed held-out rows;
        /// with NL 0 it is the plain squared norm.
        /// </summary>
        private double ENORM(double[] Y, int N, int[] LOUT, int NL)
        {
            double sum = 0.0;
            for (int index = 1; index <= N; index++)
            {
                double value = Y[index];
                sum += value * value;
            }
            for (int index = 1; index <= NL; index++)
            {
                double value = Y[LOUT[index]];
                sum -= value * value;
            }
            return sum;
        }

        /// <summary>
        /// Builds keys (2000 - label)*2000 + i, heap-sorts them ascending, then keeps key mod 2000
        /// to recover i, which requires i below 2000. Labels 1,2,1 give keys 3998001, 3996002,
        /// 3998003 and order 2,1,3. Labels of magnitude 1000 or more are first mapped to ±(1000 +
        /// |label|/10), e.g. 2345 becomes 1234.
        /// </summary>
        private void ORDER(int M, ref int[] IX, ref int[] IXX)
        {
            int value = 0;
            int magnitude = 0;
            for (int i = 1; i <= M; i++)
            {
                value = IX[i];
                magnitude = Math.Abs(value);
                if (magnitude >= 1000)
                {
                    int tenth = magnitude / 10;
                    value = ((value / magnitude) * (1000 + tenth));
                }
                IXX[i] = ((2000 - value) * 2000 + i);
            }
            ISORT(ref IXX, M);
            for (int i = 1; i <= M; i++)
            {
                IXX[i] = IXX[i] - ((IXX[i] / 2000) * 2000);
            }
        }

        /// <summary>
        /// Sorts IX[1..N] ascending in place by heapsort: it builds a max-heap by sifting each new
        /// entry up, then repeatedly moves the root to the end and sifts the displaced entry down
        /// the shrinking heap.
        /// </summary>
        private void ISORT(ref int[] IX, int N)
        {
            int value = 0;
            int pos = 0;
            for (int index = 1; index <= N; index++)
            {
                pos = index;
                value = IX[pos];
                while (pos != 1)
                {
                    int parent = pos / 2;
                    int parentValue = IX[parent];
                    if (parentValue >= value)
                    {
                        break;
                    }
                    IX[pos] = parentValue;
                    pos = parent;
                }
                IX[pos] = value;
            }
            int last = N;
            while (last != 1)
            {
                value = IX[last];
                IX[last] = IX[1];
                last--;
                pos = 1;
                int child = 2;
                while ((last - child) >= 0)
                {
                    int childValue = IX[child];
                    // The larger child is chosen only when a right child is still inside the heap.
                    if ((last - child) > 0)
                    {
                        int right = child + 1;
                        if (childValue < IX[right])
                        {
                            child = right;
                            childValue = IX[right];
                        }
                    }
                    if (value >= childValue)
                    {
                        break;
                    }
                    IX[pos] = childValue;
                    pos = child;
                    child = pos * 2;
                }
                IX[pos] = value;
            }
        }

        /// <summary>
        /// Runs conjugate gradient least squares on the training rows, one iteration per PLS
        /// dimension. G is the gradient Xᵀr, D the direction, T = X D, the step is alfa =
        /// |G|²/|T|², and D is updated with the Fletcher-Reeves ratio. R is updated on all rows, so
        /// held-out rows carry prediction errors. Each dimension adds Mahalanobis terms and PRESS;
        /// stored dimensions also get residuals and coefficient statistics.
        /// </summary>
        private void CGLS(ref int NPLS, ref int[] ISTOR, ref bool[] LSTOR, ref int N, ref double[] R, ref double[] T, ref int M, ref double[] B, ref double[] G, ref double[] D, ref double[] X, ref bool FIXDIM, ref bool PRECIS, ref bool TESTSE, ref double[] PRESS, ref double[] BETA, ref double[] VARBET, ref double[] COEF, ref double[] RESI, ref double[] DMAHA, ref double[] TT, ref double[] TNORM, ref double[] ALFA, ref double[] GS, ref double[] S, ref double SUM, ref int[] LOUT, ref int NL)
        {
            int start = 0;
            int mode;
            // mode is positive for an ordinary held-out group, zero for a fit with nothing held
            // out, and negative for the train/test split; it selects the rows for Mahalanobis
            // terms, residuals and PRESS.
            if (TESTSE)
            {
                mode = -NL;
            }
            else
            {
                mode = NL;
            }
            double one = 1.0;
            double zero = 0.0;
            YXMULT(ref G, X, R, N, M, LOUT, NL);
            double gnorm = ENORM(G, M, LOUT, 0);
            for (int j = 1; j <= M; j++)
            {
                B[j] = zero;
                D[j] = G[j];
            }
            int stor = 1;
            int nPress = 0;
            for (int dim = 1; dim <= NPLS; dim++)
            {
                if (LSTOR[4])
                {
                    start = (dim - 1) * M + 1;
                    UPDM(ref COEF, D, S, M, SUM, start);
                }
                XBMULT(ref T, X, D, N, M);
                double tnorm = ENORM(T, N, LOUT, NL);
                TNORM[dim] = tnorm;
                // A direction of negligible length leaves B, R and D unchanged for this dimension.
                if (tnorm + one > one)
                {
                    double alfa = gnorm / tnorm;
                    ALFA[dim] = alfa;
                    for (int j = 1; j <= M; j++)
                    {
                        B[j] = B[j] + alfa * D[j];
                    }
                    for (int i = 1; i <= N; i++)
                    {
                        R[i] = R[i] - alfa * T[i];
                    }
                    YXMULT(ref G, X, R, N, M, LOUT, NL);
                    double gnormNew = ENORM(G, M, LOUT, 0);
                    // A zero previous gradient zeroes D instead of being divided by.
                    if (gnorm > zero)
                    {
                        double ratio = gnormNew / gnorm;
                        for (int j = 1; j <= M; j++)
                        {
                            D[j] = G[j] + ratio * D[j];
                        }
                    }
                    else
                    {
                        for (int j = 1; j <= M; j++)
                        {
                            D[j] = zero;
                        }
                    }
                    gnorm = gnormNew;
                }
                // Adds T_i²/|T|² per dimension, for the held-out rows of a leave-group-out pass
                // and for all rows otherwise; groups are disjoint, so each row gets its own
                // held-out value.
                if (mode > 0)
                {
                    for (int i = 1; i <= NL; i++)
                    {
                        int obs = LOUT[i];
                        DMAHA[obs] = DMAHA[obs] + T[obs] * T[obs] / tnorm;
                    }
                }
                else
                {
                    for (int i = 1; i <= N; i++)
                    {
                        DMAHA[i] = DMAHA[i] + T[i] * T[i] / tnorm;
                    }
                }
                // With FIXDIM, PRESS is taken only at the last dimension, into PRESS[1]. With no
                // rows held out it is the in-sample residual sum of squares; otherwise it is the
                // held-out rows' squared prediction errors, summed over groups.
                if (!FIXDIM || dim == NPLS)
                {
                    double press = 0.0;
                    nPress++;
                    if (mode == 0)
                    {
                        for (int i = 1; i <= N; i++)
                        {
                            double residual = R[i];
                            press += residual * residual;
                        }
                        PRESS[nPress] = PRESS[nPress] + press;
                    }
                    else
                    {
                        for (int i = 1; i <= NL; i++)
                        {
                            double residual = R[LOUT[i]];
                            press += residual * residual;
                        }
                        PRESS[nPress] = PRESS[nPress] + press;
                    }
                    // ISTOR is strictly increasing, so stor steps through the stored dimensions in
                    // order.
                    if (dim == ISTOR[stor])
                    {
                        if (LSTOR[1])
                        {
                            // Each stored dimension owns an N-long residual block; ordinary groups
                            // fill only their held-out rows.
                            start = (stor - 1) * N;
                            if (mode > 0)
                            {
                                for (int i = 1; i <= NL; i++)
                                {
                                    int obs = LOUT[i];
                                    RESI[start + obs] = R[obs];
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= N; i++)
                                {
                                    RESI[start + i] = R[i];
                                }
                            }
                        }
                        // UPDMC uses G as scratch, which is harmless because under FIXDIM this is
                        // the final dimension.
                        if (FIXDIM && LSTOR[3])
                        {
                            UPDMC(ref VARBET, ref BETA, B, S, M, SUM, G);
                        }
                        else
                        {
                            if (LSTOR[2] || LSTOR[3])
                            {
                                // start selects this stored dimension's BETA block. Without
                                // variances, the squared deviations go to the shared first block
                                // of VARBET.
                                start = (stor - 1) * M + 1;
                                int startS;
                                if (LSTOR[3])
                                {
                                    startS = start;
                                }
                                else
                                {
                                    startS = 1;
                                }
                                UPDMV(ref VARBET, ref BETA, B, S, ref M, ref SUM, startS, start);
                            }
                        }
                        stor++;
                    }
                }
            }
        }
    }
}
