# InRef Bridge for Blender: imports the images that InRef queues for Blender.
# InRef writes each send as library/<job>/ (the image files) and then queue/<job>.json under
# %LOCALAPPDATA%\InRef\BlenderBridge. This add-on polls the queue, adds one textured plane per
# image, laid out as on the board, and moves the job document to processed/ (or failed/), after
# which InRef prunes the job's files.
import json
import os
import shutil

import bpy

bl_info = {
    "name": "InRef Bridge",
    "author": "InRef",
    "version": (1, 0, 0),
    "blender": (3, 0, 0),
    "location": "File > Import",
    "description": "Imports images sent from InRef boards as textured planes.",
    "category": "Import-Export",
}

POLL_SECONDS = 1.0
PIXELS_PER_METRE = 1000.0
LAYER_SPACING = 0.001


def bridge_root():
    base = os.environ.get("LOCALAPPDATA") or os.path.join(os.path.expanduser("~"), "AppData", "Local")
    return os.path.join(base, "InRef", "BlenderBridge")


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
