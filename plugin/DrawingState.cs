/*
 * Keeps a single change-tracking state object per open document in the document's UserData. Get,
 * Create and the extension method all return the stored instance, creating and registering it on
 * first use.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace Autodesk.Civil.Brirono;

internal class DrawingState
{
    private const string USER_DATA_KEY = "GF_DrawingState";
    public GfState gfState = new();
    public bool modelDataChanged = false;
    public HashSet<ObjectId> objectsAdded = new();
    public HashSet<ObjectId> objectsModified = new();
    public HashSet<ObjectId> entitiesAdded = new();
    public HashSet<ObjectId> entitiesModified = new();
    public HashSet<String> objectsRemoved = new();
    public HashSet<String> entitiesRemoved = new();
    public bool documentEventsConnected = false;

    public DrawingState(Document doc)
    {
        // The instance registers itself here. The underlying Add throws on an existing key, so Get
        // constructs only when the key is missing.
        doc.UserData.Add(USER_DATA_KEY, this);
    }

    public static DrawingState? Create(Document doc)
    {
        return Get(doc);
    }

    public static DrawingState? Get(Document doc)
    {
        if (!doc.UserData.ContainsKey(USER_DATA_KEY))
        {
            return new DrawingState(doc);
        }
        // Returns null if an object of another type is stored under the key.
        return doc.UserData[USER_DATA_KEY] as DrawingState;
    }
}

static class DocumentDrawingStateExtention
{
    public static DrawingState? GetDrawingState(this Document doc)
    {
        return DrawingState.Get(doc);
    }
}
