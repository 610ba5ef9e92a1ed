/*
 * Reads Smart View data from an Aspose worksheet's custom properties (slicer XML, sheet options,
 * connection details) and then locates the column and row header blocks in the sheet's cell values
 * by looking each value up as a member of the connected cube. The constructor fills SlicerFilters,
 * Options, Url, Cube and Provider. ParsePov must run next, because ClearPov, DistributeData and
 * CreateDataQuery all read the axis lists it builds. CreateDataQuery checks that slicers, rows and
 * columns together cover the cube's dimensions and builds a grid query. DistributeData writes a
 * result array back in that same row and column order, and RemoveOracleMetadata strips the Smart
 * View properties from the sheet.
 */
using System.Xml;
using Aspose.Cells;
using Aspose.Cells.Properties;
using ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser;

public class OracleSmartViewPov
{
    public string WorksheetName { get; set; }
    public OracleSmartViewPOVOptions Options { get; set; }
    public string Provider { get; set; }
    public string Cube { get; set; }
    public string Url { get; set; }
    public bool HasProvider => !string.IsNullOrEmpty(Provider);
    /// <summary>
    /// True once Provider is set and any one of the four anchors has been found; it does not
    /// require all four.
    /// </summary>
    public bool HasPOV => HasProvider && (FirstRowOfColMetadata >= 0 || FirstColOfColMetadata >= 0 || FirstRowOfRowMetadata >= 0 || FirstColOfRowMetadata >= 0);

    /// <summary>
    /// Set by ParsePov to the number of data cells, the kept columns times the kept rows; for
    /// example 3 columns and 4 rows give 12.
    /// </summary>
    public int CellCount { get; set; }

    /// <summary>
    /// All four anchors stay -1 until ParsePov finds them. The column anchor is the first cell,
    /// scanning row by row, whose text resolves to a cube member. The row anchor is the first such
    /// cell to the left of that column.
    /// </summary>
    public int FirstRowOfColMetadata { get; private set; } = -1;
    public int FirstColOfColMetadata { get; private set; } = -1;
    public int FirstRowOfRowMetadata { get; private set; } = -1;
    public int FirstColOfRowMetadata { get; private set; } = -1;

    /// <summary>
    /// Keys are sheet row indexes of the column-header rows, and RowMetadataDimensionNames keys are
    /// column indexes of the row-header columns. Each key maps to the dimension of the member found
    /// at the anchor.
    /// </summary>
    public Dictionary<int, string> ColMetadataDimensionNames { get; } = new();
    public Dictionary<int, string> RowMetadataDimensionNames { get; } = new();
    /// <summary>
    /// Maps a dimension name to a member name; setting an existing dimension replaces its member.
    /// </summary>
    public Dictionary<string, string> SlicerFilters { get; } = new();
    public List<OracleAxisMetadata> ColumnMetadataList { get; } = new();
    public List<OracleAxisMetadata> RowMetadataList { get; } = new();


    public OracleSmartViewPov( Worksheet worksheet )
    {
        WorksheetName = worksheet.Name;

        try
        {
            // Slicer XML problems are swallowed by the inner catch, so bad slicer XML leaves
            // SlicerFilters empty or partial instead of stopping the load.
            var hyperionPOVXML = worksheet.CustomProperties[ "HyperionPOVXML" ]?.Value;

            if ( !string.IsNullOrEmpty( hyperionPOVXML ) )
            {
                try
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(hyperionPOVXML);

                    var slicers = xmlDoc.SelectNodes( "//DIM" ).OfType<XmlNode>().ToList();
                    foreach ( var slicer in slicers )
                    {
                        var dimension = slicer.Select( "DIMNAME", "" );
                        var member = slicer.Select( "MBR", "" );
                        // The indexer assignment means a repeated DIMNAME keeps the last MBR read.
                        SlicerFilters[ dimension ] = member;
                    }
                }
                catch
                {
                }
            }

            // Without SheetOptions or ConnPOV the constructor returns early with Provider unset,
            // so HasProvider is false and ParsePov does nothing.
            var sheetOptions = worksheet.CustomProperties[ "SheetOptions" ]?.Value;

            if ( string.IsNullOrEmpty( sheetOptions ) )
            {
                return;
            }

            var connPOV = worksheet.CustomProperties[ "ConnPOV" ]?.Value;

            if ( string.IsNullOrEmpty( connPOV ) )
            {
                return;
            }

            var soXmlDoc = new XmlDocument();
            soXmlDoc.LoadXml( sheetOptions );

            // A duplicate option key makes ToDictionary throw, and the outer catch wraps that
            // exception.
            var optionsDic = soXmlDoc
                .SelectNodes( "//option" )
                .OfType<XmlNode>()
                .ToDictionary( x => x.Select( "@key", "" )!, x => x.Select( "@value", "" )! );

            Options = new OracleSmartViewPOVOptions( optionsDic );

            var soConnPOVDoc = new XmlDocument();
            soConnPOVDoc.LoadXml( connPOV );
            // Cube read here is passed to every later member and dimension lookup.
            Url = soConnPOVDoc.Select( "//kvpair[@key='url']/@value", "" );
            Cube = soConnPOVDoc.Select( "//kvpair[@key='cube']/@value", "" );
            Provider = soConnPOVDoc.Select( "//kvpair[@key='provider']/@value", "" );
        }
        catch ( Exception ex )
        {
            // Any failure outside the slicer block is rethrown with the sheet name, keeping the
            // original exception as the inner exception.
            throw new Exception( $"Error loading worksheet '{WorksheetName}'", ex );
        }
    }

    /// <summary>
    /// The array's indexes become AxisIndex values that ClearPov and DistributeData use directly as
    /// worksheet cell indexes, so the array must line up with the sheet from its first cell.
    /// </summary>
    public void ParsePov( object[,] xldata, IOracleMetadataService oracleMetadata )
    {
        if ( string.IsNullOrEmpty( Provider ) )
        {
            return;
        }

        var rowCount = xldata.GetLength( 0 );
        var colCount = xldata.GetLength( 1 );

        // The inner break ends the scan of the current row, and the outer check stops the scan
        // once the first member cell has been found.
        for ( var i = 0; i < rowCount; i++ )
        {
            for ( var j = 0; j < colCount; j++ )
            {
                var val = xldata[ i, j ]?.ToString();

                if ( string.IsNullOrEmpty( val ) )
                {
                    continue;
                }

                if ( oracleMetadata.GetMemberByName( val, Cube ) is not null )
                {
                    FirstRowOfColMetadata = i;
                    FirstColOfColMetadata = j;
                    break;
                }
            }

            if ( FirstRowOfColMetadata >= 0 && FirstColOfColMetadata >= 0 )
            {
                break;
            }
        }

        // Only columns left of the column anchor are searched, starting again at row 0. If the
        // column anchor sits in column 0, this finds nothing and the method returns below.
        for ( var i = 0; i < rowCount; i++ )
        {
            for ( var j = 0; j < FirstColOfColMetadata; j++ )
            {
                var val = xldata[ i, j ]?.ToString();

                if ( string.IsNullOrEmpty( val ) )
                {
                    continue;
                }

                if ( oracleMetadata.GetMemberByName( val, Cube ) is not null )
                {
                    FirstRowOfRowMetadata = i;
                    FirstColOfRowMetadata = j;
                    break;
                }
            }

            if ( FirstRowOfRowMetadata >= 0 && FirstColOfRowMetadata >= 0 )
            {
                break;
            }
        }

        if ( FirstRowOfColMetadata == -1 || FirstColOfColMetadata == -1 || FirstRowOfRowMetadata == -1 || FirstColOfRowMetadata == -1 )
        {
            return;
        }

        // Example: with the column anchor at (1,2) and the row anchor at (3,0), rows 1 and 2 of
        // column 2 become column-header rows, and columns 0 and 1 of row 3 become row-header
        // columns. If the row anchor is not below the column anchor, this loop adds nothing.
        for ( var i = FirstRowOfColMetadata; i <= FirstRowOfRowMetadata - 1; i++ )
        {
            var val = xldata[ i, FirstColOfColMetadata ]?.ToString();

            if ( string.IsNullOrEmpty( val ) )
            {
                continue;
            }

            var oracleMember = oracleMetadata.GetMemberByName( val, Cube );

            if ( oracleMember is not null )
            {
                ColMetadataDimensionNames[ i ] = oracleMember.DimensionName;
            }
        }

        for ( var i = FirstColOfRowMetadata; i <= FirstColOfColMetadata - 1; i++ )
        {
            var val = xldata[ FirstRowOfRowMetadata, i ]?.ToString();

            if ( string.IsNullOrEmpty( val ) )
            {
                continue;
            }

            var oracleMember = oracleMetadata.GetMemberByName( val, Cube );

            if ( oracleMember is not null )
            {
                RowMetadataDimensionNames[ i ] = oracleMember.DimensionName;
            }
        }

        // Every column from the anchor to the right edge is tried. A member is added only when its
        // value resolves within the dimension expected for that header row.
        for ( var nCol = FirstColOfColMetadata; nCol < colCount; nCol++ )
        {
            var oracleAxisMetadata = new OracleAxisMetadata( nCol, ColMetadataDimensionNames.Values.ToList() );

            foreach ( var x in ColMetadataDimensionNames.Keys.ToList() )
            {
                var dimensionName = ColMetadataDimensionNames[ x ];
                var val = xldata[ x, nCol ]?.ToString();

                if ( string.IsNullOrEmpty( val ) )
                {
                    continue;
                }

                var oracleMember = oracleMetadata.GetMemberByName( val, Cube );

                if ( oracleMember is not null && oracleMember.DimensionName == dimensionName )
                {
                    oracleAxisMetadata.Members.Add( new OracleAxisMember( oracleMember ) );
                }
            }

            // Only axes reporting IsValid are kept, so list positions may skip sheet columns;
            // DistributeData relies on list positions, not on sheet indexes.
            if ( oracleAxisMetadata.IsValid )
            {
                ColumnMetadataList.Add( oracleAxisMetadata );
            }
        }

        // Same as the column pass, but with each sheet row from the row anchor downward reading
        // the row-header columns.
        for ( var nRow = FirstRowOfRowMetadata; nRow < rowCount; nRow++ )
        {
            var oracleAxisMetadata = new OracleAxisMetadata( nRow, RowMetadataDimensionNames.Values.ToList() );

            foreach ( var x in RowMetadataDimensionNames.Keys.ToList() )
            {
                var dimensionName = RowMetadataDimensionNames[ x ];
                var val = xldata[ nRow, x ]?.ToString();

                if ( string.IsNullOrEmpty( val ) )
                {
                    continue;
                }

                var oracleMember = oracleMetadata.GetMemberByName( val, Cube );

                if ( oracleMember is not null && oracleMember.DimensionName == dimensionName )
                {
                    oracleAxisMetadata.Members.Add( new OracleAxisMember( oracleMember ) );
                }
            }

            if ( oracleAxisMetadata.IsValid )
            {
                RowMetadataList.Add( oracleAxisMetadata );
            }
        }

        CellCount = ColumnMetadataList.Count * RowMetadataList.Count;
    }

    /// <summary>
    /// Blanks each data cell where a kept row meets a kept column, leaving formula cells untouched.
    /// </summary>
    public void ClearPov( Worksheet worksheet )
    {
        foreach ( var row in RowMetadataList )
        {
            foreach ( var col in ColumnMetadataList )
            {
                Cell cell = worksheet.Cells[ row.AxisIndex, col.AxisIndex ];
                if ( cell.IsFormula )
                {
                    continue;
                }

                cell.Value = string.Empty;
            }
        }
    }

    public void DistributeData( Worksheet worksheet, object[,] data )
    {
        for ( var i = 0; i < RowMetadataList.Count; i++ )
        {
            var row = RowMetadataList[ i ];
            for ( var j = 0; j < ColumnMetadataList.Count; j++ )
            {
                var col = ColumnMetadataList[ j ];

                Cell cell = worksheet.Cells[ row.AxisIndex, col.AxisIndex ];
                if ( cell.IsFormula )
                {
                    continue;
                }

                // data[i, j] belongs to the i-th kept row and j-th kept column, matching the order
                // CreateDataQuery adds them; an array smaller than the lists throws
                // IndexOutOfRangeException.
                cell.Value = data[ i, j ];
            }
        }
    }

    public OracleDataQuery CreateDataQuery( IOracleMetadataService oracleMetadata )
    {
        // Checks run in order: anchors found, then at least one row, then at least one column,
        // then dimension coverage, then per-member cube availability.
        if ( !HasPOV )
        {
            throw new Exception( $"Invalid Oracle POV on worksheet '{WorksheetName}' Unable to find metadata: FirstRowOfColMetadata:{FirstRowOfColMetadata} FirstColOfColMetadata:{FirstColOfColMetadata} FirstRowOfRowMetadata :{FirstRowOfRowMetadata} FirstColOfRowMetadata:{FirstColOfRowMetadata}" );
        }

        if ( !RowMetadataList.Any() )
        {
            throw new Exception( $"Invalid Oracle POV on worksheet '{WorksheetName}' POV must contain rows" );
        }

        if ( !ColumnMetadataList.Any() )
        {
            throw new Exception( $"Invalid Oracle POV on worksheet '{WorksheetName}' POV must contain columns" );
        }

        var allCubeDimensions = oracleMetadata.GetDimensions( Cube );
        var slicerDimensions = SlicerFilters.Select( x => x.Key ).ToList();
        // Dimensions come from the first axis only; every axis in a list was built from the same
        // dictionary values.
        var rowDimensions = RowMetadataList.FirstOrDefault()?.DimensionNames.ToList() ?? new List<string>();
        var colDimensions = ColumnMetadataList.FirstOrDefault()?.DimensionNames.ToList() ?? new List<string>();
        var definedDimensions = slicerDimensions.Concat( rowDimensions ).Concat( colDimensions );

        // Every cube dimension must appear among slicers, rows or columns, otherwise the exception
        // names the ones missing.
        var missingDimensions = allCubeDimensions.Except( definedDimensions ).ToList();
        if ( missingDimensions.Any() )
        {
            throw new Exception( $"Invalid Oracle POV on worksheet '{WorksheetName}' missing dimensions: {missingDimensions.ToDelimitedList( ", " )}" );
        }

        var query = new OracleDataQuery();
        var slicers = new List<OracleMember>();

        foreach ( var slicer in SlicerFilters )
        {
            // A slicer is resolved by member name alone; its dimension key appears only in the
            // error message.
            var slicerMember = oracleMetadata.GetMemberByName( slicer.Value, Cube );

            if ( slicerMember is null )
            {
                throw new Exception( $"Invalid slicer on worksheet '{WorksheetName}' dimension '{slicer.Key}' member '{slicer.Value}'" );
            }

            if ( !slicerMember.UsedInCubes.Contains( Cube ) )
            {
                throw new Exception( $"Invalid slicer member on worksheet '{WorksheetName}' dimension '{slicerMember.DimensionName}' member '{slicerMember.Name}' is not available in cube '{Cube}'" );
            }

            slicers.Add( slicerMember );
        }

        // The Pov dimension and member lists are filled in the same order, so entry n of one
        // matches entry n of the other.
        query.GridDefinition.Pov.Dimensions.AddRange( slicers.Select( x => x.DimensionName ) );
        query.GridDefinition.Pov.Members.AddRange( slicers.Select( x => new List<string> { x.Name } ) );

        foreach ( var axis in ColumnMetadataList )
        {
            foreach ( var member in axis.Members )
            {
                if ( !member.UsedInCubes.Contains( Cube ) )
                {
                    throw new Exception( $"Invalid column member on worksheet '{WorksheetName}' dimension '{member.DimensionName}' member '{member.Name}' is not available in cube '{Cube}'" );
                }
            }

            // Each kept sheet column becomes one grid entry, with each member wrapped in its own
            // single-item list.
            query.GridDefinition.Columns.Add( new OracleGridAxisEntry
            {
                Dimensions = axis.DimensionNames,
                Members = axis.Members.Select( x => new List<string> { x.Name } ).ToList()
            } );
        }

        foreach ( var axis in RowMetadataList )
        {
            foreach ( var member in axis.Members )
            {
                if ( !member.UsedInCubes.Contains( Cube ) )
                {
                    throw new Exception( $"Invalid row member on worksheet '{WorksheetName}' dimension '{member.DimensionName}' member '{member.Name}' is not available in cube '{Cube}'" );
                }
            }

            query.GridDefinition.Rows.Add( new OracleGridAxisEntry
            {
                Dimensions = axis.DimensionNames,
                Members = axis.Members.Select( x => new List<string> { x.Name } ).ToList()
            } );
        }

        query.PrepareForResponse();
        return query;
    }

    /// <summary>
    /// Adds or replaces slicer entries by dimension name; it must run before CreateDataQuery to
    /// affect the query.
    /// </summary>
    public void ApplyFilterOverrides( Dictionary<string, string> filterOverrides )
    {
        foreach ( var item in filterOverrides )
        {
            SlicerFilters[ item.Key ] = item.Value;
        }
    }

    /// <summary>
    /// Each listed property that is present is removed by looking up its index and then removing at
    /// that index. Absent properties are skipped, and any exception during one removal is ignored
    /// so the remaining removals still run.
    /// </summary>
    public void RemoveOracleMetadata( Worksheet worksheet )
    {
        List<string> metadataNames =
        [
            "HyperionPOVXML",
            "SheetOptions",
            "ConnPOV",
            "ShowPOV",
            "SheetHasParityContent",
            "POVPosition",
            "NameConnectionMap",
            "HyperionXML",
            "ConnName",
            "CellIDs"
        ];

        foreach ( var name in metadataNames )
        {
            try
            {
                var customProperty = worksheet.CustomProperties[ name ];

                if ( customProperty is null )
                {
                    continue;
                }

                var index = worksheet.CustomProperties.IndexOf( customProperty );
                worksheet.CustomProperties.RemoveAt( index );
            }
            catch ( Exception )
            {
            }
        }
    }
}
