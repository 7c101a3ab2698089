/*
 * Reads a symmetric matrix over NP variables and a set of options from a text file, searches
 * subsets of the first NP-1 variables as predictors of the last, and writes the results back over
 * the same file. The constructor parses the data, copies it into 1-based arrays, calls FORWD and
 * then converts the criteria it returns. FORWD scales the matrix, sweeps in forced variables and
 * walks a tree of subsets, calling LANDB to explore deletions from a full model. Each subset is
 * named by a sum of powers of two, scored with TRANS and kept by STORE in the best-score lists RM
 * and CL. PIVOT is the sweep step they all share, and a negative diagonal marks a variable as in
 * the model; afterwards each kept subset is refitted from the unswept matrix to give t-values and
 * tolerances.
 */
using System;
using System.IO;

namespace TorbeRel
{
    /// <summary>
    /// Has no fields: all work happens in the constructor, and the private methods act only on the
    /// arrays passed to them.
    /// </summary>
    public class Rselect
    {
        /// <summary>
        /// Reads 14 settings, skips six lines, then reads the matrix and NP more values, one number
        /// per line; the same path is then overwritten with the results.
        /// </summary>
        public Rselect(string file)
        {
            int NP, NV, NC, NS, MB, KX, NF;
            double F, A, S2, TL, NO, IT, FD;
            double[,] RR;
            double[] COMP;
            StreamReader rr = new StreamReader(file);
            // Integer settings are parsed as double and then converted with Convert.ToInt16, which
            // rounds to the nearest integer (3.6 gives 4) and throws outside the Int16 range.
            NP = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine().Trim()));
            NV = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            NC = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            NS = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            F = System.Convert.ToDouble(rr.ReadLine());
            MB = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            A = System.Convert.ToDouble(rr.ReadLine());
            S2 = System.Convert.ToDouble(rr.ReadLine());
            KX = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            NF = System.Convert.ToInt16(System.Convert.ToDouble(rr.ReadLine()));
            TL = System.Convert.ToDouble(rr.ReadLine());
            NO = System.Convert.ToDouble(rr.ReadLine());
            IT = System.Convert.ToDouble(rr.ReadLine());
            FD = System.Convert.ToDouble(rr.ReadLine());
            for (int i = 0; i < 6; i++)
            {
                rr.ReadLine();
            }
            RR = new double[NP, NP];
            COMP = new double[NP];
            for (int i = 0; i < NP; i++)
            {
                for (int j = 0; j < NP; j++)
                {
                    RR[i, j] = System.Convert.ToDouble(rr.ReadLine().Trim());
                }
            }
            for (int i = 0; i < NP; i++)
            {
                COMP[i] = System.Convert.ToDouble(rr.ReadLine().Trim());
            }
            rr.Close();
            // Work arrays are 1-based, so each is one longer than its count and index 0 is not
            // used.
            int ND = NP;
            // SCROUT holds NF slots in NP+2 blocks: count, criterion, minimum tolerance and one
            // t-value per predictor; with NP=4 and NF=3, NR is 18.
            int NR = NF * (NP - 1 + 3);
            double[,] XI = new double[ND + 1, ND + 1];
            double[,] XS = new double[ND + 1, ND + 1];
            double[,] XN = new double[ND + 1, ND + 1];
            double[] YN = new double[ND + 1];
            double[] DD = new double[ND + 1];
            double[] YI = new double[ND + 1];
            double[] D = new double[ND + 1];
            double[] CN = new double[ND + 1];
            double[] CO = new double[ND + 1];
            double[] SC = new double[ND + 1];
            double[] SQ = new double[ND + 1];
            double[] CL = new double[NF + 1];
            double[] RM = new double[NF + 1];
            int[] INN = new int[ND + 1];
            int[] IND = new int[ND + 1];
            int[] INT = new int[ND + 1];
            double[] SCROUT = new double[NR + 1];

            // INN lists variables 1..NP in order, so FORWD takes variable NP as the response and
            // the NP-1 before it as candidates.
            for (int i = 1; i <= NP; i++)
            {
                INN[i] = i;
                YN[i] = COMP[i - 1];
                for (int j = 1; j <= NP; j++)
                {
                    XI[i, j] = RR[i - 1, j - 1];
                }
            }
            // Slots FORWD never fills stay NaN; the later loop skips them and they are written out
            // as NaN.
            for (int i = 1; i <= NR; i++)
            {
                SCROUT[i] = double.NaN;
            }
            double FBEST = 0.0;
            double QBEST = 0.0;
            int NBEST, NFF, SINGUL, L;
            NBEST = 0;
            NFF = 0;
            SINGUL = 0;
            L = NP - 1;

            // Arguments bind by position: FORWD sees NF as NS, NP-1 as KX, NC as NO, KX as IT, NV
            // as NF (forced count), NS as IB (criterion), A as S2, S2 as TL, NP as NV and F as FD.
            // NBEST receives the IFAIL status, FBEST the DX and QBEST the SEL.
            FORWD(XI, XS, XN, YN, DD, YI, D, CN, CO, SC, SQ, CL, RM, INN, IND, INT, NF, ND, NFF, SINGUL, L, NC, KX, NV, NS, MB,
                A, S2, NP, F, ref SCROUT, NR, ref FBEST, ref QBEST, ref NBEST);
            double RMS = 100;
            double DFN = System.Convert.ToDouble(NC);
            double DFK = System.Convert.ToDouble(KX);
            double FAC = F;
            // Same default of 2 as PEN inside FORWD, which receives this F.
            if (FAC <= 0) FAC = 2;
            double SCL;
            // SCL uses the NO read from the file; the replacement below affects only VAR.
            if (FD == 0)
            {
                SCL = RMS / NO;
            }
            else
            {
                SCL = RMS / IT;
            }
            double SCLADJ = SCL * (DFN - 1);
            // With KX equal to 0, NO becomes the response's diagonal, the last entry of RR.
            if (KX == 0)
            {
                NO = RR[NP - 1, NP - 1];
            }
            double VAR = NO / RMS;
            double VARDF = VAR / (DFN - DFK);
            double[] FVR, FVRU, XCORR;
            FVR = new double[NF + 1];
            FVRU = new double[NF + 1];
            XCORR = new double[NF + 1];
            for (int i = 0; i <= NF; i++)
            {
                FVR[i] = double.NaN;
                FVRU[i] = double.NaN;
                XCORR[i] = double.NaN;
            }
            // NS picks the same criterion as FORWD's IB, so the three branches match CRIT's three
            // forms. For NS=1 with CR=75 and NO=200, VAL is 2*25 = 50.
            for (int NI = 1; NI <= NF; NI++)
            {
                double VAL = SCROUT[NF + NI];
                if (!double.IsNaN(VAL))
                {
                    // DS counts the subset's variables plus DFK, the KX read from the file.
                    double DS = SCROUT[NI] + DFK;
                    if (NS == 1)
                    {
                        VAL = VAR * (RMS - VAL);
                    }
                    else if (NS == 2)
                    {
                        VAL = VARDF * (RMS - VAL) * (DFN - DS);
                    }
                    else
                    {
                        VAL = TL * (VAL + DFN - FAC * DS);
                    }
                    // FD is added only after VAL is formed, so it shifts the FVRU and SCROUT
                    // denominators and the XCORR term but not VAL.
                    DS += FD;
                    FVR[NI] = RMS - SCL * VAL;
                    FVRU[NI] = RMS - SCLADJ * VAL / (DFN - DS);
                    XCORR[NI] = VAL / TL + FAC * DS - DFN;
                    // The criterion slot is overwritten with VAL per residual degree of freedom,
                    // so the written SCROUT no longer holds FORWD's raw criteria.
                    SCROUT[NF + NI] = VAL / (DFN - DS);
                }
            }
            // Opening the writer truncates the input file. Output order: status, DX, SEL, then NF
            // values each of FVR, FVRU and XCORR, then all NR SCROUT slots.
            StreamWriter ww = new StreamWriter(file);
            ww.WriteLine(NBEST);
            ww.WriteLine(FBEST);
            ww.WriteLine(QBEST);
            for (int i = 1; i <= NF; i++)
            {
                ww.WriteLine(FVR[i]);
            }
            for (int i = 1; i <= NF; i++)
            {
                ww.WriteLine(FVRU[i]);
            }
            for (int i = 1; i <= NF; i++)
            {
                ww.WriteLine(XCORR[i]);
            }
            for (int i = 1; i <= NR; i++)
            {
                ww.WriteLine(SCROUT[i]);
            }
            ww.Close();
        }

        /// <summary>
        /// Scales the matrix, sweeps in the NF forced variables, searches subsets of the remaining
        /// candidates and keeps the best codes and scores in CL and RM, then refits each kept
        /// subset from RR into XN to fill SCROUT. On bad input or a near-singular pivot it returns
        /// early with IFAIL set from 1 to 8; otherwise IFAIL keeps the value it came in with, and
        /// DX ends as the largest gap DIFER saw.
        /// </summary>
        private void FORWD(double[,] RR, double[,] XI, double[,] XN, double[] XM, double[] DD, double[] YI, double[] D, double[] CN, double[] CO, double[] SC, double[] SQ, double[] CL, double[] RM, int[] INN, int[] IND, int[] INT, int NS, int ND, int NC, int NR, int KX, int NO, int IT, int NF, int IB, int MB, double S2, double TL, int NV, double FD, ref double[] SCROUT, int NSCR, ref double DX, ref double SEL, ref int IFAIL)
        {
            const double ZERO = 0.0;
            const double ONE = 1.0;
            const double TWO = 2.0;
            const double CENT = 100.0;
            double TOLX = 0, DIAG = 0, SIG = 0, DS = 0, EPSV = 0, TOL = 0, TR = 0, YFULL = 0, CR = 0, DF = 0, YTOL = 0, PEN = 0;
            int MLAST = 0, M = 0, IZ = 0, MP = 0, NI = 0, MH = 0, IMIN = 0, MR = 0, ML = 0, KY = 0, KS = 0, KP = 0, N = 0, NBITS = 0, K = 0;

            // Doubles EPSV until adding one no longer changes it; for IEEE doubles that happens at
            // 2^53, leaving NBITS at 54.
            EPSV = ONE;
            for (NBITS = 1; NBITS <= 1000; NBITS++)
            {
                if (EPSV == EPSV + ONE) break;
                EPSV += EPSV;
            }
            // Subset codes are sums of CO[I] held in doubles, so NV must stay below NBITS for
            // every code to be exact.
            if (NV >= NBITS)
            {
                IFAIL = 1;
                return;
            }
            DX = ZERO;
            PEN = FD;
            if (PEN <= ZERO) PEN = TWO;
            KP = KX + 1;
            for (int I = 1; I <= NV; I++)
            {
                IND[I] = I;
                INT[I] = 0;
                CO[I] = Math.Pow(TWO, Convert.ToDouble(NV - I));
            }
            // Copying RR onto itself with IQ=0 sets RR[J,K] from RR[K,J] for each K<=J, making the
            // matrix symmetric from its upper triangle.
            COPY(ref RR, ref RR, ref IND, ref IND, NV, 0, 1, NV, ND, ref SC, 0);
            for (int I = 1; I <= KP; I++)
            {
                int IV = INN[I];
                IND[I] = IV;
                // Rejects an index outside 1..NV, one listed twice (INT flags those already seen),
                // and a non-positive diagonal, whose log the scaling below needs.
                if (IV < 1 || IV > NV || INT[IV] == 1)
                {
                    IFAIL = 2;
                    return;
                }
                if (RR[IV, IV] <= ZERO)
                {
                    IFAIL = 3;
                    return;
                }
                DIAG = RR[IV, IV];
                // SC is the power of 16 at or below the diagonal's square root, so scaling is
                // exact in binary and SQ falls in [1,256); a diagonal of 1000 gives IEXP 1, SC 16
                // and SQ about 3.9.
                int IEXP = Convert.ToInt16(Math.Floor(Math.Log(DIAG) / 2.0 / Math.Log(16.0)));
                SC[IV] = Math.Pow(16.0, Convert.ToDouble(IEXP));
                SQ[IV] = RR[IV, IV] / (SC[IV] * SC[IV]);
                INT[IV] = 1;
            }
            // The last listed variable, at KP = KX+1, is the response, and every pivot carries its
            // row and column.
            KY = IND[KP];
            // Integer division truncates toward zero: with NBITS 54, NEXP is -26, so TOLX is KX
            // squared times 2^-26.
            int NEXP = (1 - NBITS) / 2;
            TOLX = Convert.ToDouble(KX * KX) * Math.Pow(TWO, NEXP);
            YTOL = Math.Pow(TWO, NEXP) * SQ[KY];
            TOL = TL;
            // A TL below TOLX, or at 1 or above, is replaced by TOLX.
            if (TOL < TOLX || TOL >= ONE) TOL = TOLX;
            MR = MB;
            // DF is NO less one when IT is 1 or more, and NO itself when IT is 0.
            DF = Convert.ToDouble(NO - Math.Min(IT, 1));
            // XI gets the selected block divided by SC of row and column; RR keeps the unscaled
            // values for the refits at the end.
            COPY(ref XI, ref RR, ref IND, ref IND, KP, 0, 1, KP, ND, ref SC, 1);
            // SIG is PEN*S2 in the response's scaled units; if it is not positive under criterion
            // 3, it is estimated later from the full model.
            SIG = PEN * S2 / (SC[KY] * SC[KY]);
            // Seeds every RM slot with a large score built from twice the response's scaled sum;
            // CL 0 marks a slot still empty.
            TRANS(ref TR, ref MR, TWO * SQ[KY], DF, KX, TWO * PEN * SQ[KY], IB, MB);
            for (int I = 1; I <= NS; I++)
            {
                CL[I] = ZERO;
                RM[I] = TR;
            }
            // CN[m] holds the code of the first m-1 pivoted variables, so CN[1] is the empty set.
            CN[1] = ZERO;
            SEL = 1.0;
            M = NF + 1;
            KS = NF + 1;
            // Forced variables go in first, in listed order; one whose tolerance DS falls below
            // TOL aborts with IFAIL 5.
            for (int I = 1; I <= NF; I++)
            {
                N = IND[I];
                TEST(ref DS, N, ref D, XI, ref INT, ref DD, SQ, ref CN, CO, I - 1, I, I + 1, ND);
                if (DS < TOL)
                {
                    SEL = TOL;
                    IFAIL = 5;
                    return;
                }
                // PIVOT never changes XI[KY,KY], so the response's residual is reduced here by the
                // entering variable's share.
                XI[KY, KY] = XI[KY, KY] - XI[N, KY] * XI[N, KY] / D[N];
                // Passing -D[N] sweeps N in; PIVOT stores it on the diagonal, and that negative
                // diagonal is how later code recognises a variable in the model.
                PIVOT(N, I + 1, I + 1, KX, ref XI, IND, ref NI, ND, KY, -D[N], I - 1, INT, KX);
            }

            // Each pass extends the subset from position KS and then backtracks; the loop ends
            // when backtracking reaches the forced set without a restart.
            while (true)
            {
                YFULL = XI[KY, KY];
                IZ = KS;
                MH = M;
                MLAST = M - 1;
                // When at least three candidates remain from IZ, the pivoted variables, those
                // candidates and the response are saved unscaled into XN, with INT extended to
                // list them.
                if (KX - IZ > 1) COPY(ref XN, ref XI, ref INT, ref IND, M - 1, IZ, 1, M + KP - IZ, ND, ref SC, 0);
                bool tooSmall = false;
                for (K = IZ; K <= KX; K++)
                {
                    KS = K + 1;
                    ML = M - 1;
                    MP = M + 1;
                    IMIN = K;
                    for (int I = K; I <= KX; I++)
                    {
                        int J = IND[I];
                        // With nothing pivoted, candidates rank by the negative residual reduction
                        // they give; otherwise by scaled remaining diagonal. The smallest is
                        // swapped into position K.
                        if (M == 1) DD[I] = -XI[J, KY] * XI[J, KY] / XI[J, J];
                        if (M > 1) DD[I] = XI[J, J] / SQ[J];
                        if (DD[I] < DD[IMIN]) IMIN = I;
                    }
                    N = IND[IMIN];
                    IND[IMIN] = IND[K];
                    IND[K] = N;
                    if (N > ND || N <= 0 || M > ND || M <= 0 || MP > ND || MP <= 0)
                    {
                        IFAIL = 8;
                        return;
                    }
                    // DS below TOLX ends the pass early; DS at or above TOL marks M as the deepest
                    // position still within tolerance.
                    TEST(ref DS, N, ref D, XI, ref INT, ref DD, SQ, ref CN, CO, ML, M, MP, ND);
                    if (DS < TOLX)
                    {
                        tooSmall = true;
                        break;
                    }
                    if (DS >= TOL) MLAST = M;
                    // YI[M] is the residual with N added; a value below YTOL stops the search with
                    // IFAIL 7.
                    YI[M] = XI[KY, KY] - XI[N, KY] * XI[N, KY] / D[N];
                    if (YI[M] < YTOL)
                    {
                        IFAIL = 7;
                        return;
                    }
                    // The last candidate is scored but not swept in, so M stays at the full
                    // model's size.
                    if (K == KX) break;
                    PIVOT(N, KS, KS, KX, ref XI, IND, ref NI, ND, KY, -D[N], ML, INT, KX);
                    XI[KY, KY] = YI[M];
                    M = MP;
                }
                bool searched = false;
                if (tooSmall)
                {
                    // Criterion 3 needs SIG; without a given SIG and without reaching the full
                    // model, the run fails with IFAIL 6.
                    if (IB == 3 && SIG <= ZERO)
                    {
                        IFAIL = 6;
                        return;
                    }
                }
                else
                {
                    // Without a given SIG, criterion 3 uses PEN times the full model's residual
                    // per degree of freedom.
                    if (IB == 3 && SIG <= ZERO) SIG = PEN * YI[M] / (DF - Convert.ToDouble(KX));
                    if (KX - IZ > 1 && MLAST >= M)
                    {
                        // Each block variable is swept against those before it, leaving negative
                        // diagonals across positions IZ..KX in XI, the form LANDB reads when it
                        // deletes variables.
                        for (int I = IZ; I <= KX; I++)
                        {
                            N = IND[I];
                            PIVOT(N, IZ, IZ, I - 1, ref XI, IND, ref NI, ND, KY, -D[N], 0, IND, 0);
                        }
                        TRANS(ref TR, ref MR, YI[M], DF, M, SIG, IB, MB);
                        // The full model is offered to the best list before LANDB searches its
                        // subsets.
                        if (TR < RM[MR]) STORE(TR, CN[MP], ref CL, ref RM, MR, MB);
                        CRIT(ref CR, TR, CENT, SQ[KY], SIG, DF, PEN, IT, IB, 0);
                        XI[KY, KY] = YI[M];
                        double CAB = CN[MP];
                        // CAB brings in the full model's code; LANDB removes and restores bits in
                        // it, and the result is written back into CN[MP].
                        LANDB(ref XI, ref XN, ref YI, ref CN, ref CO, ref CL, ref RM, ref INT, ref IND, NS, ref ND, KX, DF, IB, ref MB, IZ, MH, ref KY, ref MR, SIG, KX - 1, ref CAB, ZERO);
                        CN[MP] = CAB;
                        KS = IZ;
                        M = MH;
                        // DX records the largest gap between CR and the criterion recomputed from
                        // XI[KY,KY] after LANDB returns.
                        DIFER(ref DX, CR, XI[KY, KY], DF, MP - 1, SIG, IB, MB, CENT, SQ[KY], PEN, IT);
                        // Copies the block saved in XN back into XI.
                        COPY(ref XI, ref XN, ref INT, ref IND, M - 1, KS, 1, M + KP - KS, ND, ref SC, 0);
                        searched = true;
                    }
                }
                if (!searched)
                {
                    // SEL drops to TOL when the deepest positions failed the tolerance test.
                    if (MLAST != M) SEL = TOL;
                    // Offers each model size from MH to MLAST reached in this pass, with its code
                    // CN[I+1].
                    for (int I = MH; I <= MLAST; I++)
                    {
                        TRANS(ref TR, ref MR, YI[I], DF, I, SIG, IB, MB);
                        if (TR < RM[MR])
                        {
                            if (I < 0)
                            {
                                IFAIL = 8;
                                return;
                            }
                            STORE(TR, CN[I + 1], ref CL, ref RM, MR, MB);
                        }
                    }
                    // A pass stopped early by a small DS starts again from the position after the
                    // rejected candidate.
                    if (K < KX) continue;
                }
                bool restart = false;
                // Backtracking walks KS down, sweeping out each variable still in (negative
                // diagonal) with +D[N] and giving back its share of the residual.
                while (true)
                {
                    KS--;
                    if (KS <= NF + 1) break;
                    N = IND[KS - 1];
                    if (XI[N, N] > ZERO) continue;
                    M--;
                    XI[KY, KY] = XI[KY, KY] + XI[N, KY] * XI[N, KY] / D[N];
                    PIVOT(N, KS, KS, KX, ref XI, IND, ref NI, ND, KY, D[N], M - 1, INT, KX);
                    if (MLAST + 1 < M) continue;
                    // Restart here if depth fell below this pass's start or the last DS was too
                    // small; otherwise restart only if the deepest residual YI[MP-1], scored as if
                    // it had M variables, beats the worst kept score.
                    if (M < MH || DS < TOLX)
                    {
                        restart = true;
                        break;
                    }
                    TRANS(ref TR, ref MR, YI[MP - 1], DF, M, SIG, IB, MB);
                    if (TR < RM[MR])
                    {
                        restart = true;
                        break;
                    }
                }
                if (!restart) break;
            }

            // Decodes each filled slot, largest weight first: with NV=4, a code of 10 is 8+2,
            // giving variables 1 and 3; subtracting leaves CL[K] at zero.
            for (K = 1; K <= NS; K++)
            {
                if (CL[K] != ZERO)
                {
                    int NSEL = 0;
                    for (int I = 1; I <= NV; I++)
                    {
                        if (CL[K] >= CO[I])
                        {
                            NSEL++;
                            IND[NSEL] = I;
                            CL[K] = CL[K] - CO[I];
                        }
                    }
                    MP = NSEL + 1;
                    IND[MP] = KY;
                    // CR comes from the stored score RM[K].
                    CRIT(ref CR, RM[K], CENT, SQ[KY], SIG, DF, PEN, IT, IB, 1);
                    // A fresh scaled copy of only the subset and the response keeps these
                    // statistics free of the search's accumulated sweeps.
                    COPY(ref XN, ref RR, ref IND, ref IND, MP, 0, 1, MP, ND, ref SC, 1);
                    for (int I = 1; I <= NSEL; I++)
                    {
                        N = IND[I];
                        D[N] = XN[N, N];
                        // LY = MP lets PIVOT's first loop also update the earlier variables'
                        // response entries.
                        PIVOT(N, I + 1, I + 1, NSEL, ref XN, IND, ref NI, ND, KY, -D[N], I - 1, IND, MP);
                        XN[KY, KY] = XN[KY, KY] - XN[N, KY] * XN[N, KY] / D[N];
                    }
                    // RESVAR is this subset's scaled residual per degree of freedom.
                    double RESVAR = XN[KY, KY] / (DF - Convert.ToDouble(NSEL));
                    double MINTOL = 2.0;
                    for (int I = 1; I <= NSEL; I++)
                    {
                        N = IND[I];
                        // The factor SC[KY]/SC[N] takes the coefficient out of the scaled units.
                        YI[I] = SC[KY] * XN[N, KY] / (D[N] * SC[N]);
                        double COEF = YI[I];
                        // XN[N,N] is negative after the sweep, which makes TOLV and TSQ positive.
                        double TOLV = -D[N] * D[N] / SQ[N] / XN[N, N];
                        double TSQ = -XN[N, KY] * XN[N, KY] / (XN[N, N] * RESVAR);
                        // TV reduces to sqrt(TSQ) with COEF's sign; a zero coefficient gives 0/0
                        // and TV is NaN.
                        double SE = Math.Abs(COEF) / Math.Sqrt(TSQ);
                        double TV = COEF / SE;
                        MINTOL = Math.Min(MINTOL, TOLV);
                        // t-values go to block N+2, so with NS=3 variable 1's value for slot K
                        // lands in SCROUT[9+K].
                        SCROUT[(N + 2) * NS + K] = TV;
                    }
                    SCROUT[2 * NS + K] = MINTOL;
                    SCROUT[K] = Convert.ToDouble(NSEL);
                    SCROUT[NS + K] = CR;
                    // DX grows when the stored score and the refit give different criteria.
                    DIFER(ref DX, CR, XN[KY, KY], DF, NSEL, SIG, IB, MB, CENT, SQ[KY], PEN, IT);
                }
            }
            // Scores YFULL, the residual at the top of the last pass, with NF variables against
            // XI[KY,KY] after backtracking.
            TRANS(ref TR, ref MR, YFULL, DF, NF, SIG, IB, MB);
            CRIT(ref CR, TR, CENT, SQ[KY], SIG, DF, PEN, IT, IB, 0);
            DIFER(ref DX, CR, XI[KY, KY], DF, NF, SIG, IB, MB, CENT, SQ[KY], PEN, IT);
        }

        /// <summary>
        /// Explores subsets below the model in XI: XI loses variables one level at a time while XN
        /// gains variables in the order sorted here. K is the depth, MN the size on the XN side,
        /// CAB the XI side's code, and NI[k] how far level k's pivot has been applied, so pivots
        /// are extended to LMAX only when a branch needs them. Returns when backtracking reaches
        /// IZ.
        /// </summary>
        private void LANDB(ref double[,] XI, ref double[,] XN, ref double[] YI, ref double[] CN, ref double[] CO, ref double[] CL, ref double[] RM, ref int[] NI, ref int[] IND, int NS, ref int ND, int KX, double DF, int IB, ref int MB, int IZ, int MH, ref int KY, ref int MR, double SIG, int KM, ref double CAB, double ZIP)
        {
            int MS = 0, MN = 0, MN1 = 0, LAST = 0, IEND = 0, LMAX = 0, NVAR = 0, K = 0, N = 0, I = 0, J = 0, NIK = 0, IDUM = 0, ISTART = 0;
            double RS = 0, TR = 0;
            NI[IZ] = KX;
            ISTART = IZ + 2;
            K = IZ;
            MN = MH;
            LMAX = KX;
            while (true)
            {
                MS = K;
                NVAR = KM - MS + MN;
                for (I = MS; I <= LMAX; I++)
                {
                    N = IND[I];
                    // RS is the XI model's residual with N's share taken out.
                    RS = XI[KY, KY] - XI[N, KY] * XI[N, KY] / XI[N, N];
                    J = I;
                    // Single deletions are scored only while LMAX is still KX; the stored code
                    // drops N's bit.
                    if (LMAX >= KX)
                    {
                        TRANS(ref TR, ref MR, RS, DF, NVAR, SIG, IB, MB);
                        if (TR < RM[MR]) STORE(TR, CAB - CO[N], ref CL, ref RM, MR, MB);
                    }
                    // Insertion sort keeps YI[MS..I] descending with IND moved alongside, so
                    // variables whose deletion costs most come first.
                    while (J != MS)
                    {
                        if (RS <= YI[J - 1]) break;
                        YI[J] = YI[J - 1];
                        IND[J] = IND[J - 1];
                        J--;
                    }
                    IND[J] = N;
                    YI[J] = RS;
                }
                bool scan = false;
                // Scanning from the cheapest deletion backward, the first residual YI[IEND+1] that
                // could still beat the worst kept score opens an XN scan up to IEND.
                if (MS != KM)
                {
                    LAST = Math.Min(LMAX, KM) - 1;
                    for (I = MS; I <= LAST; I++)
                    {
                        IEND = MS + LAST - I;
                        TRANS(ref TR, ref MR, YI[IEND + 1], DF, MN + LAST - I, SIG, IB, MB);
                        if (TR < RM[MR])
                        {
                            scan = true;
                            break;
                        }
                    }
                }
                if (scan)
                {
                    // Adds IND[MS..IEND] to XN one at a time, storing each prefix subset; the last
                    // is scored but not swept in.
                    for (I = MS; I <= IEND; I++)
                    {
                        K = I + 1;
                        N = IND[I];
                        MN1 = MN + 1;
                        CN[MN1] = CN[MN] + CO[N];
                        RS = XN[KY, KY] - XN[N, KY] * XN[N, KY] / XN[N, N];
                        TRANS(ref TR, ref MR, RS, DF, MN, SIG, IB, MB);
                        if (TR < RM[MR]) STORE(TR, CN[MN1], ref CL, ref RM, MR, MB);
                        if (I == IEND) break;
                        NIK = NI[K];
                        PIVOT(N, K, K, IEND, ref XN, IND, ref NIK, ND, KY, -XN[N, N], 0, IND, 0);
                        NI[K] = NIK;
                        XN[KY, KY] = RS;
                        MN = MN1;
                    }
                }
                while (true)
                {
                    // Branch if YI[K-1], scored at any size from MN+KM-K down to MN, could still
                    // enter the list; otherwise back up a level.
                    if (scan)
                    {
                        bool branch = false;
                        for (I = K; I <= KM; I++)
                        {
                            TRANS(ref TR, ref MR, YI[K - 1], DF, MN + KM - I, SIG, IB, MB);
                            if (TR < RM[MR])
                            {
                                branch = true;
                                break;
                            }
                        }
                        if (branch) break;
                        K--;
                    }
                    if (K == IZ) return;
                    N = IND[K - 1];
                    // A negative XN diagonal marks N as added on the XN side, so it is swept out
                    // there; otherwise N leaves XI, its bit returns to CAB and the level drops.
                    if (XN[N, N] < ZIP)
                    {
                        MN--;
                        XN[KY, KY] = XN[KY, KY] - XN[N, KY] * XN[N, KY] / XN[N, N];
                        PIVOT(N, K, K, NI[K], ref XN, IND, ref IDUM, ND, KY, -XN[N, N], 0, IND, 0);
                        scan = true;
                    }
                    else
                    {
                        XI[KY, KY] = XI[KY, KY] - XI[N, KY] * XI[N, KY] / XI[N, N];
                        PIVOT(N, K, K, NI[K], ref XI, IND, ref IDUM, ND, KY, -XI[N, N], 0, IND, 0);
                        CAB = CAB + CO[N];
                        K--;
                        scan = false;
                    }
                }
                // LMAX limits the next level's candidates; earlier levels' pivots are carried up
                // to LMAX in whichever matrix holds each variable.
                LMAX = KX + K - I;
                if (LMAX > NI[K - 1])
                {
                    for (int IP = ISTART; IP <= K; IP++)
                    {
                        I = IP - 1;
                        if (LMAX > NI[I])
                        {
                            J = IND[I - 1];
                            NIK = NI[I];
                            if (XN[J, J] < ZIP) PIVOT(J, I, NI[I] + 1, LMAX, ref XN, IND, ref NIK, ND, KY, XN[J, J], 0, IND, 0);
                            NI[I] = NIK;
                            NIK = NI[I];
                            if (XN[J, J] > ZIP) PIVOT(J, I, NI[I] + 1, LMAX, ref XI, IND, ref NIK, ND, KY, XI[J, J], 0, IND, 0);
                            NI[I] = NIK;
                        }
                    }
                }
                // Enters the next level by deleting N from XI with the residual YI[K-1] already
                // computed for it, and removing its bit from CAB.
                XI[KY, KY] = YI[K - 1];
                NIK = NI[K];
                PIVOT(N, K, K, LMAX, ref XI, IND, ref NIK, ND, KY, -XI[N, N], 0, IND, 0);
                NI[K] = NIK;
                CAB = CAB - CO[N];
            }
        }

        /// <summary>
        /// DS starts at N's current diagonal and is lowered to the smallest DD[I] divided by the
        /// change N would cause in each earlier pivot INT[1..ML]. It then records N at position MN:
        /// CN[MP] = CN[MN] plus N's bit, DD[MN] for later checks and INT[MN] = N, so calls must
        /// follow pivot order.
        /// </summary>
        private void TEST(ref double DS, int N, ref double[] D, double[,] XI, ref int[] INT, ref double[] DD, double[] SQ, ref double[] CN, double[] CO, int ML, int MN, int MP, int ND)
        {
            DS = XI[N, N];
            D[N] = DS;
            for (int I = 1; I <= ML; I++)
            {
                int J = INT[I];
                double VAL = DD[I] / (XI[N, J] * XI[N, J] / D[N] - XI[J, J]);
                if (VAL < DS) DS = VAL;
            }
            CN[MP] = CN[MN] + CO[N];
            DD[MN] = D[N] * D[N] / SQ[N];
            INT[MN] = N;
        }

        /// <summary>
        /// Sweeps on N with divisor D: each listed entry gains XN[N,J]*XN[N,K]/D, written
        /// symmetrically, so with D=-4, XN[N,J]=2 and XN[N,K]=3 the entry loses 1.5. The first loop
        /// updates earlier pivots INT[1..ML] against IND[LL..LY]; the second updates candidates
        /// IND[IP..LX] and their response entries. XN[KY,KY] is left to the caller; D goes on N's
        /// diagonal and LX into NI.
        /// </summary>
        private void PIVOT(int N, int IP, int LL, int LX, ref double[,] XN, int[] IND, ref int NI, int ND, int KY, double D, int ML, int[] INT, int LY)
        {
            for (int I = 1; I <= ML; I++)
            {
                int J = INT[I];
                double FAC = XN[N, J] / D;
                XN[J, J] = XN[J, J] + FAC * XN[N, J];
                for (int L = LL; L <= LY; L++)
                {
                    int K = IND[L];
                    XN[J, K] = XN[J, K] + FAC * XN[N, K];
                    XN[K, J] = XN[J, K];
                }
            }
            for (int I = LL; I <= LX; I++)
            {
                int J = IND[I];
                double FAC = XN[N, J] / D;
                for (int L = IP; L <= I; L++)
                {
                    int K = IND[L];
                    XN[J, K] = XN[J, K] + FAC * XN[N, K];
                    XN[K, J] = XN[J, K];
                }
                XN[J, KY] = XN[J, KY] + FAC * XN[N, KY];
                XN[KY, J] = XN[J, KY];
            }
            NI = LX;
            XN[N, N] = D;
        }

        /// <summary>
        /// Inserts RSS into the ascending run of RM ending at MR, shifting worse entries down and
        /// dropping the last, with CL moved alongside; at most MB-1 moves keep it inside slots
        /// MR-MB+1..MR. RM 5, 8, 12 with RSS 7 becomes 5, 7, 8. Callers check RSS &lt; RM[MR]
        /// first.
        /// </summary>
        private void STORE(double RSS, double CAB, ref double[] CL, ref double[] RM, int MR, int MB)
        {
            int J = MR;
            for (int I = 2; I <= MB; I++)
            {
                if (RSS >= RM[J - 1]) break;
                RM[J] = RM[J - 1];
                CL[J] = CL[J - 1];
                J--;
            }
            RM[J] = RSS;
            CL[J] = CAB;
        }

        private void COPY(ref double[,] XN, ref double[,] XI, ref int[] INT, ref int[] IND, int ML, int MT, int MS, int MP, int ND, ref double[] SC, int IQ)
        {
            for (int I = MS; I <= MP; I++)
            {
                if (I > ML)
                {
                    INT[I] = IND[MT + I - ML - 1];
                }
                int J = INT[I];
                for (int L = MS; L <= I; L++)
                {
                    int K = INT[L];
                    if (IQ == 0) XN[K, J] = XI[K, J];
                    if (IQ == 1) XN[K, J] = XI[K, J] / (SC[K] * SC[J]);
                    XN[J, K] = XN[K, J];
                }
            }
        }

        /// <summary>
        /// IB 1 keeps RS and points MR at the end of the MB-slot block for size MN; IB 2 divides by
        /// DF-MN; IB 3 adds SIG per variable. With RS 40, DF 20, MN 4 and SIG 3, IB 2 gives 2.5 and
        /// IB 3 gives 52; any other IB leaves TR and MR unchanged.
        /// </summary>
        private void TRANS(ref double TR, ref int MR, double RS, double DF, int MN, double SIG, int IB, int MB)
        {
            if (IB == 1)
            {
                TR = RS;
                MR = MN * MB;
            }
            else if (IB == 2)
            {
                TR = RS / (DF - Convert.ToDouble(MN));
            }
            else if (IB == 3)
            {
                TR = RS + SIG * Convert.ToDouble(MN);
            }
        }

        /// <summary>
        /// IB 1 gives the percentage of SS not left in TR (TR 25, SS 100 gives 75); IB 2 does the
        /// same with TR times DF; IB 3 gives PEN*TR/SIG less DF, plus PEN-1 when IT is 1 or more.
        /// </summary>
        private void CRIT(ref double CR, double TR, double CENT, double SS, double SIG, double DF, double PEN, int IT, int IB, int IQ)
        {
            if (IB == 1)
            {
                CR = CENT - CENT * TR / SS;
            }
            else if (IB == 2)
            {
                CR = CENT - CENT * TR * DF / SS;
            }
            else if (IB == 3)
            {
                CR = PEN * TR / SIG - DF + Convert.ToDouble(Math.Min(IT, 1)) * (PEN - 1.0);
            }
        }

        /// <summary>
        /// Recomputes the criterion for residual RS with MN variables and raises DX to the absolute
        /// gap from CT if that is larger, so DX never shrinks.
        /// </summary>
        private void DIFER(ref double DX, double CT, double RS, double DF, int MN, double SIG, int IB, int MB, double CENT, double SS, double PEN, int IT)
        {
            double TR = 0.0;
            double CR = 0.0;
            int MR = 0;
            TRANS(ref TR, ref MR, RS, DF, MN, SIG, IB, MB);
            CRIT(ref CR, TR, CENT, SS, SIG, DF, PEN, IT, IB, 0);
            double DIFF = CT - CR;
            DX = Math.Max(DX, Math.Abs(DIFF));
        }
    }
}
