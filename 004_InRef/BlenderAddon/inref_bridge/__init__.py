# InRef Bridge for Blender: imports the images that InRef queues for Blender.
# InRef writes each send as library/<job>/ (the image files) and then queue/<job>.json under
# %LOCALAPPDATA%\InRef\BlenderBridge. This add-on polls the queue, adds one textured plane per
# image, laid out as on the board, and moves the job document to processed/ (or failed/), after
# which InRef prunes the job's files. Each poll also writes blender-state.json, which InRef reads
# to know that this receiver is running and matches the add-on it installed.
import datetime
import hashlib
import json
import os
import shutil

import bpy

bl_info = {
    "name": "InRef Bridge",
    "author": "InRef",
    "version": (1, 1, 0),
    "blender": (3, 0, 0),
    "location": "File > Import",
    "description": "Imports images sent from InRef boards as textured planes.",
    "category": "Import-Export",
}

POLL_SECONDS = 1.0
PIXELS_PER_METRE = 1000.0
LAYER_SPACING = 0.001
ADDON_VERSION = ".".join(str(part) for part in bl_info["version"])  # BlenderBridgeService.AddonVersion
MANIFEST_VERSION = 1  # BlenderAddonInstaller.ManifestVersion
MAXIMUM_FILES = 64
MAXIMUM_BYTES = 8 * 1024 * 1024
_fingerprint = None


def bridge_root():
    base = os.environ.get("LOCALAPPDATA") or os.path.join(os.path.expanduser("~"), "AppData", "Local")
    return os.path.join(base, "InRef", "BlenderBridge")


def addon_fingerprint(folder):
    """The installed add-on's fingerprint as BlenderAddonInstaller.ComputeFingerprint makes it:
    SHA-256 over each file's relative path (with '/') and a newline in UTF-8, its length as a
    little-endian int64 and its bytes, in ordinal path order; __pycache__ folders and .pyc files
    are left out, and a link, an empty folder or more than 64 files or 8 MiB give an empty value."""
    files = []
    total = 0
    is_junction = getattr(os.path, "isjunction", lambda path: False)
    if os.path.islink(folder) or is_junction(folder):
        return ""
    pending = [folder]
    while pending:
        for entry in os.scandir(pending.pop()):
            if entry.is_symlink() or is_junction(entry.path):
                return ""
            if entry.is_dir():
                if entry.name.lower() != "__pycache__":
                    pending.append(entry.path)
                continue
            if entry.name.lower().endswith(".pyc"):
                continue
            total += entry.stat().st_size
            if len(files) >= MAXIMUM_FILES or total > MAXIMUM_BYTES:
                return ""
            files.append((os.path.relpath(entry.path, folder).replace("\\", "/"), entry.path))
    if not files:
        return ""
    digest = hashlib.sha256()
    for relative, path in sorted(files):
        with open(path, "rb") as handle:
            data = handle.read()
        digest.update((relative + "\n").encode("utf-8"))
        digest.update(len(data).to_bytes(8, "little", signed=True))
        digest.update(data)
    return digest.hexdigest()


def write_state(root):
    """Replaces blender-state.json in one move, so InRef never reads half a file."""
    global _fingerprint
    if _fingerprint is None:
        try:
            _fingerprint = addon_fingerprint(os.path.dirname(os.path.abspath(__file__)))
        except OSError:
            _fingerprint = ""
    state = {
        "blenderVersion": bpy.app.version_string,
        "addonVersion": ADDON_VERSION,
        "manifestVersion": MANIFEST_VERSION,
        "addonFingerprint": _fingerprint,
        "lastSeenUtc": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ"),
        "status": "polling",
    }
    os.makedirs(root, exist_ok=True)
    path = os.path.join(root, "blender-state.json")
    temporary = "%s.%d.tmp" % (path, os.getpid())
    with open(temporary, "w", encoding="utf-8") as handle:
        json.dump(state, handle)
    os.replace(temporary, path)


def image_material(name, image, opacity):
    material = bpy.data.materials.new(name=name)
    material.use_nodes = True
    nodes = material.node_tree.nodes
    shader = nodes.get("Principled BSDF")
    texture = nodes.new("ShaderNodeTexImage")
    texture.image = image
    material.node_tree.links.new(texture.outputs["Color"], shader.inputs["Base Color"])
    if opacity < 1.0 or image.alpha_mode != "NONE":
        material.node_tree.links.new(texture.outputs["Alpha"], shader.inputs["Alpha"])
        if hasattr(material, "blend_method"):
            material.blend_method = "BLEND"
    if opacity < 1.0:
        multiply = nodes.new("ShaderNodeMath")
        multiply.operation = "MULTIPLY"
        multiply.inputs[1].default_value = opacity
        material.node_tree.links.new(texture.outputs["Alpha"], multiply.inputs[0])
        material.node_tree.links.new(multiply.outputs[0], shader.inputs["Alpha"])
    return material


def add_plane(collection, entry, payload_dir):
    image = bpy.data.images.load(os.path.join(payload_dir, os.path.basename(entry["file"])))
    image.pack()  # kept in the .blend: InRef prunes the job's files once it is processed
    width = max(float(entry.get("width", 0)) / PIXELS_PER_METRE, 1e-4)
    height = max(float(entry.get("height", 0)) / PIXELS_PER_METRE, 1e-4)
    name = entry.get("name") or image.name
    mesh = bpy.data.meshes.new(name)
    mesh.from_pydata(
        [(-width / 2, -height / 2, 0), (width / 2, -height / 2, 0), (width / 2, height / 2, 0), (-width / 2, height / 2, 0)],
        [], [(0, 1, 2, 3)])
    uv = mesh.uv_layers.new()
    for loop, coordinate in zip(uv.data, [(0, 0), (1, 0), (1, 1), (0, 1)]):
        loop.uv = coordinate
    mesh.materials.append(image_material(name, image, float(entry.get("opacity", 1.0))))
    plane = bpy.data.objects.new(name, mesh)
    # Board y grows downwards and its rotation turns clockwise; Blender's y grows upwards.
    plane.location = (float(entry.get("centerX", 0)) / PIXELS_PER_METRE,
                      -float(entry.get("centerY", 0)) / PIXELS_PER_METRE,
                      int(entry.get("order", 0)) * LAYER_SPACING)
    plane.rotation_euler = (0.0, 0.0, -float(entry.get("rotationRadians", 0.0)))
    collection.objects.link(plane)


def import_job(root, document_path):
    with open(document_path, "r", encoding="utf-8") as handle:
        job = json.load(handle)
    job_id = os.path.splitext(os.path.basename(document_path))[0]
    payload_dir = os.path.join(root, "library", job_id)
    collection = bpy.data.collections.new(job.get("board") or "InRef")
    bpy.context.scene.collection.children.link(collection)
    for entry in sorted(job.get("images", []), key=lambda item: item.get("order", 0)):
        add_plane(collection, entry, payload_dir)


def archive(root, document_path, folder):
    target = os.path.join(root, folder)
    os.makedirs(target, exist_ok=True)
    shutil.move(document_path, os.path.join(target, os.path.basename(document_path)))


def poll_queue():
    root = bridge_root()
    try:
        write_state(root)
    except OSError as error:  # InRef then shows the receiver as not connected; the queue still runs
        print("InRef Bridge: state not written:", error)
    queue = os.path.join(root, "queue")
    if os.path.isdir(queue):
        for name in sorted(os.listdir(queue)):
            if not name.endswith(".json"):
                continue
            path = os.path.join(queue, name)
            try:
                import_job(root, path)
                archive(root, path, "processed")
            except Exception as error:  # a broken job must not stop the queue
                print("InRef Bridge: job", name, "failed:", error)
                archive(root, path, "failed")
    return POLL_SECONDS


def register():
    if not bpy.app.timers.is_registered(poll_queue):
        bpy.app.timers.register(poll_queue, first_interval=POLL_SECONDS, persistent=True)


def unregister():
    if bpy.app.timers.is_registered(poll_queue):
        bpy.app.timers.unregister(poll_queue)
