// Stand-in for the UtilFs.Collections library, which no registry serves: only the members this
// project calls.
namespace UtilFs.Collections

open System.Collections.Generic

/// An array of values indexed by id.
type TypedIndexArray<'T>(rawArrayUnsafe: 'T[]) =
    member _.rawArrayUnsafe = rawArrayUnsafe

/// Gives each key an id: 0, 1, 2, ... in the order the keys are first seen.
type AutoIncrementDictionary<'T when 'T: equality>() =
    inherit Dictionary<'T, int>()

    member this.GetOrIncrement(key: 'T) =
        match this.TryGetValue key with
        | true, id -> id
        | _ ->
            let id = this.Count
            this.Add(key, id)
            id

module Array =
    /// The Ok values and the Error values of f over arr, each with its index in arr, in order.
    let partitionResulti (f: 'a -> Result<'b, 'e>) (arr: 'a[]) : (int * 'b)[] * (int * 'e)[] =
        let oks = ResizeArray()
        let errors = ResizeArray()
        for i in 0 .. arr.Length - 1 do
            match f arr.[i] with
            | Ok value -> oks.Add((i, value))
            | Error error -> errors.Add((i, error))
        oks.ToArray(), errors.ToArray()
