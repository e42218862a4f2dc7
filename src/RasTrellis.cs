using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.RapidSync
{
    //Aliases
    using CodeLst = RasSentenceCollection;
    using Sent = RasSentence;

    /// <summary>
    /// Mantains a matrix while calculating the optimal match of two sentense vectors
    /// </summary>
    /// <typeparam name="EltType"></typeparam>
    class RasMatrix<EltType>
    {
        protected EltType[][] _mtx;

        protected int _rows;
        protected int _cols;

        /// <summary>
        /// Number of rows in matrix
        /// </summary>
        public int Rows { get { return _rows; } }
        
        /// <summary>
        /// ... and number of colimns
        /// </summary>
        public int Columns { get { return _cols; } }

        /// <summary>
        /// Indexing the matrix
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public EltType this[int row, int column]
        {
            get { return _mtx[row][column]; }
            set { _mtx[row][column] = value; }
        }

        /// <summary>
        /// Create matrix with number of rows and columns
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        public void CreateMatrix(int rows, int cols)
        {
            _rows = rows;
            _cols = cols;
            // With zero rows or columns no storage is allocated, so indexing such a matrix throws.
            if(_rows == 0 || _cols == 0) return;
            _mtx = new EltType[_rows][];
            for (int i = 0; i < rows; i++)
            {
                _mtx[i] = new EltType[_cols];
            }
        }
    }

    class RasPathElem
    {
        public int _row;
        public int _col;
        public bool _mapped;

        public RasPathElem(int row, int col, bool m) { _row = row; _col = col; _mapped = m; }
    }

    class RasMtxElem
    {
        public int _accumSim;
        public RasPathCode _previous;

        public RasMtxElem()
        {
            // Starts at the minimum so any first Alternative call replaces it.
            _accumSim = int.MinValue;
            _previous = RasPathCode.path_0;
        }

        public void Alternative(int acc, RasPathCode p)
        {
            // Strictly greater, so on a tie the earliest offered direction is kept; call order
            // sets tie preference.
            if (acc > _accumSim)
            {
                _accumSim = acc;
                _previous = p;
            }
        }
    }

    /// <summary>
    /// Trellis/back track to hold the dynammic programming matrix
    /// </summary>
    class RasTrellis
    {
        /// <summary>
        /// Overwritten by BackTrack on every Calculate.
        /// </summary>
        int _maxValue = -1234567;
        public List<int> AtoB { get { return _vecAtoB; } }
        public List<int> BtoA { get { return _vecBtoA; } }

        List<int> _vecAtoB = new List<int>();
        List<int> _vecBtoA = new List<int>();

        protected RasMatrix<int> _mtxSim = new RasMatrix<int>();
        protected RasMatrix<RasMtxElem> _mtxPat = new RasMatrix<RasMtxElem>();

        /// <summary>
        /// Initalize the mtx and vector (find out which codelines are equal)
        /// </summary>
        /// <param name="vecA"></param>
        /// <param name="vecB"></param>
        /// <param name="hasSentinels"></param>
        public void Init(CodeLst vecA, CodeLst vecB, bool hasSentinels)
        {
            // Rows follow vecA and columns follow vecB; similarity matrix uses the same layout.
            _mtxPat.CreateMatrix(vecA.Count, vecB.Count);
            for (int i = 0; i < _mtxPat.Rows; i++)
                for (int j = 0; j < _mtxPat.Columns; j++)
                    _mtxPat[i, j] = new RasMtxElem();

            //Compare the two codelst to and record all exact macthes as similarities
            RasCosts.InitSimilarityMatrix(_mtxSim, vecA, vecB);

        }

        /// <summary>
        /// Calcuate the matrix
        /// </summary>
        /// <returns></returns>
        public bool Calculate()
        {
            int cols = _mtxPat.Columns;
            int rows = _mtxPat.Rows;

            List<RasPathElem> vecPath = new List<RasPathElem>();

            ProcessMatrix();
            BackTrack(out vecPath, out _maxValue);

            // Every line starts unmatched at -1; only diagonal steps on the path set a mapping.
            _vecAtoB = Enumerable.Repeat(-1, rows).ToList();
            _vecBtoA = Enumerable.Repeat(-1, cols).ToList();

            // Only diagonal moves mark matched pairs, e.g. path cell (2,3) reached diagonally maps
            // A[2] to B[3] and back.
            var query = from elm in vecPath where elm._mapped select elm;
            foreach (var elm in query)
            {
                int r = elm._row;
                int c = elm._col;
                _vecAtoB[r] = c;
                _vecBtoA[c] = r;
            }
            return true;
        }

        private bool ProcessMatrix()
        {
            int cols = _mtxPat.Columns;
            int rows = _mtxPat.Rows;

            // Empty input on either side leaves nothing to align.
            if (rows == 0 || cols == 0) return true;

            for (int i = 0; i < rows; i++) // Left column
            {
                // Left column carries the score from above, like the top row from the left, or is
                // reached at score 0; an exact match there only wins if it beats both.
                if (i > 0) _mtxPat[i, 0].Alternative(_mtxPat[i - 1, 0]._accumSim, RasPathCode.path_n);
                _mtxPat[i, 0].Alternative(0, RasPathCode.path_w); // Can always get there
                _mtxPat[i, 0].Alternative(_mtxSim[i, 0], RasPathCode.path_nw);// Exact match
            }

            for (int j = 1; j < cols; j++) // Top row
            {
                var e = _mtxPat[0, j];
                // Top row carries the score from the left; a diagonal match replaces it when
                // larger.
                e.Alternative(_mtxPat[0, j - 1]._accumSim, RasPathCode.path_w);// Maybe we can go here
                e.Alternative(_mtxSim[0,j], RasPathCode.path_nw);// Exact match
            }

            // Outer loop walks columns and inner loop rows, so indices are swapped relative to the
            // names; cells are filled after their left, top and diagonal neighbours.
            for (int i = 1; i < cols; i++) 
            {
                for (int j = 1; j < rows; j++) 
                {
                    var e = _mtxPat[j, i];
                    var left = _mtxPat[j, i - 1];
                    var top = _mtxPat[j - 1, i];
                    var diag = _mtxPat[j - 1, i - 1];

                    // Offered north, then west, then diagonal, so ties favour north over west over
                    // diagonal.
                    e.Alternative(top._accumSim, RasPathCode.path_n);
                    e.Alternative(left._accumSim, RasPathCode.path_w);
                    e.Alternative(diag._accumSim + _mtxSim[j, i], RasPathCode.path_nw);
                }
            }

            return true;
        }

        /// <summary>
        /// Work in reverse direction, start at the bottom right and try to get to the 
        /// top corner while saving the path
        /// </summary>
        /// <param name="vecPath"></param>
        /// <param name="maxVal"></param>
        /// <returns></returns>
        private bool BackTrack(out List<RasPathElem> vecPath, out int maxVal)
        {
            int cols = _mtxPat.Columns;
            int rows = _mtxPat.Rows;
            vecPath = new List<RasPathElem>();
            maxVal = 0;

            if (cols == 0 || rows == 0) return true;

            int row = rows - 1;
            int col = cols - 1;

            // Score of the best alignment is read from the bottom right cell.
            maxVal = _mtxPat[row, col]._accumSim;

            // Step cap of twice rows plus columns bounds the walk; each step moves at least one
            // cell unless a cell holds path_0.
            for (int times = 2*(cols+rows); times>0; times--)
            {
                RasPathCode prevDir = _mtxPat[row, col]._previous;
                vecPath.Add(new RasPathElem(row, col, prevDir == RasPathCode.path_nw));
                
                // A diagonal step decrements both indices, so west and north checks are
                // independent ifs.
                if (prevDir == RasPathCode.path_w || prevDir == RasPathCode.path_nw) col--;
                if (prevDir == RasPathCode.path_n  || prevDir == RasPathCode.path_nw) row--;

                // Stops once the walk leaves the matrix past the first row or column.
                if (col < 0 || row < 0) break;
            }

            return true;
        }

    }
}
