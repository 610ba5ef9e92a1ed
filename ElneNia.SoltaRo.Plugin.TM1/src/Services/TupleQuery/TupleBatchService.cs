/*
 * Splits a list of tuples into batches small enough to query as crosstabs. Parse removes duplicate
 * keys and sets aside dimensions whose element never varies. It then repeatedly picks the most
 * frequent element of any remaining varied dimension, narrows the pool to the tuples holding it
 * and slices that dimension out, until the axis count fits MaxDimensionsOnRows or the batch would
 * become too small. Each finished batch's tuples leave the pool before the next batch starts, and
 * all batches are finally written to a debug workbook.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    public class TupleBatchService
    {
        private readonly ILogger _logger;

        private readonly CubeValueSettings _cubeValueSettings;

        private readonly string _cubeName;

        private readonly IArchiveLogger _reportLogger;

        public TupleBatchService( IArchiveLogger logger, CubeValueSettings cubeValueSettings, string cubeName )
        {
            // The same logger object serves both as the plain ILogger and as the archive logger
            // for report files.
            this._logger = logger;
            this._reportLogger = logger;
            this._cubeValueSettings = cubeValueSettings;
            this._cubeName = cubeName;
        }

        public List<TupleBatch> Parse( List<Tm1Tuple> tupleListOriginal )
        {
            List<TupleBatch> tupleBatches = [];

            this._logger.LogDebug( $"TupleBatchService: tupleList size={tupleListOriginal.Count}, maxDimensions={this._cubeValueSettings.MaxDimensionsOnRows}, minBatchSize={this._cubeValueSettings.MinBatchSize}" );

            // The first tuple's member count is taken as the dimension count for every tuple;
            // First throws on an empty list.
            int members = tupleListOriginal.First().Members.Count;
            List<int> variedDimensionIdx = Enumerable.Range( 0, members ).ToList();

            // With no row limit, all tuples and all dimensions go into a single batch numbered 0,
            // skipping deduplication and the workbook.
            if( this._cubeValueSettings.MaxDimensionsOnRows <= 0 )
            {
                tupleBatches.Add( new TupleBatch( this._cubeValueSettings, tupleListOriginal, variedDimensionIdx, 0 ) );
                return tupleBatches;
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            Dictionary<string, Tm1Tuple> tupleList = [];
            foreach( Tm1Tuple tuple in tupleListOriginal )
            {
                // Indexer assignment keeps the last tuple for a repeated QualifiedKey instead of
                // throwing.
                tupleList[tuple.QualifiedKey] = tuple;
            }

            List<int> commonDimensionIdx = [];
            for( int dimIdx = 0; dimIdx < members; dimIdx++ )
            {
                int unique = tupleList.Values.Select( x => x.Members[dimIdx].QualifiedName ).Distinct().Count();
                // A dimension with one distinct element across all tuples is common to every tuple
                // and is never put on an axis.
                if( unique == 1 )
                {
                    commonDimensionIdx.Add( dimIdx );
                }
            }

            variedDimensionIdx = variedDimensionIdx.Except( commonDimensionIdx ).ToList();

            this._logger.LogDebug( "TupleBatchService: commonDimensionIdx=" + JsonConvert.SerializeObject( commonDimensionIdx ) );
            this._logger.LogDebug( "TupleBatchService: variedDimensionIdx=" + JsonConvert.SerializeObject( variedDimensionIdx ) );

            while( tupleList.Count > 0 )
            {
                List<Tm1Tuple> thisBatchTuples = [.. tupleList.Values];
                List<int> dimIdxForAxes = [.. variedDimensionIdx];

                // Example: with a limit of 3 and varied dimensions [1,2,4,5], if element X of
                // dimension 4 appears in 700 of 1000 tuples, more than any other element, the
                // batch narrows to those 700 and the axes become [1,2,5].
                while( dimIdxForAxes.Count > this._cubeValueSettings.MaxDimensionsOnRows )
                {
                    List<ElementOccurrence> subsetOccurrencesByMax = dimIdxForAxes
                        .Select( dimIdx =>
                            thisBatchTuples
                                .GroupBy( x => x.Members[dimIdx].QualifiedName )
                                .Select( g => new ElementOccurrence( dimIdx, g.Key, g.Count() ) )
                                .ToList()
                        )
                        .Select( x => x.MaxBy( y => y.Occurrences ) )
                        .ToList();

                    // MaxBy returns the first maximum, so ties go to the earlier dimension in
                    // dimIdxForAxes order.
                    ElementOccurrence whereDim = subsetOccurrencesByMax.MaxBy( x => x.Occurrences );

                    List<Tm1Tuple> thisBatchTuplesTrimmed = [.. thisBatchTuples.Where( x => x.Members[whereDim.DimIdx].QualifiedName == whereDim.QualifiedName )];
                    // Trimming stops rather than shrink the batch to MinBatchSize tuples or fewer,
                    // and the batch then keeps more axis dimensions than the limit; a MinBatchSize
                    // of 0 or less turns this check off.
                    if( this._cubeValueSettings.MinBatchSize > 0 && thisBatchTuplesTrimmed.Count <= this._cubeValueSettings.MinBatchSize )
                        break;

                    dimIdxForAxes.Remove( whereDim.DimIdx );
                    thisBatchTuples = thisBatchTuplesTrimmed;
                }

                // Ids start at 1, leaving 0 for the single unlimited batch.
                int batchId = tupleBatches.Count + 1;
                TupleBatch batch = new TupleBatch( this._cubeValueSettings, thisBatchTuples, dimIdxForAxes, batchId );
                tupleBatches.Add( batch );

                this._logger.LogDebug( $"Batch #{batchId}: size={batch.GetTuples().Count} non-unique dimension count={dimIdxForAxes.Count}" );

                // remove tuples that are now in a batch
                thisBatchTuples.ForEach( x =>
                {
                    // Each batch holds at least one tuple, since the chosen group always contains
                    // its most frequent element, so the pool shrinks on every pass and the outer
                    // loop ends.
                    tupleList.Remove( x.QualifiedKey );
                } );
            }

            stopwatch.Stop();
            this._logger.LogDebug( $"Batch Creation Complete: {stopwatch.Elapsed:m\\:ss} Count: {tupleBatches.Count}" );

            string name = this._cubeName + " Batch.xlsx";
            try
            {
                // Report failures are logged and swallowed, so batching still returns its result.
                Workbook workbook = Tm1Tuple.SaveToTupleFile( tupleListOriginal, tupleBatches );
                MemoryStream workbookMemoryStream = new MemoryStream();
                workbook.Save( workbookMemoryStream, SaveFormat.Xlsx );
                this._reportLogger?.LogItemDebug( name, workbookMemoryStream );
            }
            catch( Exception ex )
            {
                this._logger.LogError( ex, "Unable to save tuple table files" );
            }

            return tupleBatches;
        }
    }
}
