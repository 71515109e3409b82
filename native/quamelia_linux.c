/*
 * GCmesh's X11 helper (libquamelia_linux.so): capture through XInput 2, injection through XTest,
 * and the monitor layout through RandR. The C# side is src/CrossInput/Platform/LinuxInput*.cs and
 * the struct layouts below match the ones declared there.
 */
#include <X11/Xlib.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xrandr.h>
#include <stdio.h>
#include <string.h>

typedef struct { int kind, source, detail, x, y; double dx, dy; } gcm_input;
typedef struct { int x, y, width, height, primary, rotation; char name[128]; } gcm_monitor;

static int xi_opcode = -1;

int gcm_x_init(void) { return XInitThreads(); }

Display *gcm_x_open(void) { return XOpenDisplay(NULL); }

void gcm_x_close(Display *display) { if (display) XCloseDisplay(display); }

int gcm_x_capture(Display *display) {
    int opcode, event, error, major = 2, minor = 2;
    if (!XQueryExtension(display, "XInputExtension", &opcode, &event, &error) ||
        XIQueryVersion(display, &major, &minor) != Success || major < 2) return 0;
    if (!XTestQueryExtension(display, &event, &error, &major, &minor)) return 0;
    xi_opcode = opcode;
    /* Raw input comes through the master devices; hierarchy changes only select on all devices. */
    unsigned char raw[XIMaskLen(XI_LASTEVENT)] = {0}, hierarchy[XIMaskLen(XI_LASTEVENT)] = {0};
    XISetMask(raw, XI_RawMotion);
    XISetMask(raw, XI_RawKeyPress);
    XISetMask(raw, XI_RawKeyRelease);
    XISetMask(raw, XI_RawButtonPress);
    XISetMask(raw, XI_RawButtonRelease);
    XISetMask(hierarchy, XI_HierarchyChanged);
    XIEventMask masks[2] = {{.deviceid = XIAllMasterDevices, .mask_len = sizeof raw, .mask = raw},
                            {.deviceid = XIAllDevices, .mask_len = sizeof hierarchy, .mask = hierarchy}};
    if (XISelectEvents(display, DefaultRootWindow(display), masks, 2) != Success) return 0;
    XFlush(display);
    return 1;
}

int gcm_x_initial_state(Display *display, char keys[32], unsigned int *buttons) {
    Window root, child;
    int rx, ry, wx, wy;
    XQueryKeymap(display, keys);
    if (!XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rx, &ry, &wx, &wy, buttons)) *buttons = 0;
    return 1;
}

/* XI2 grabs on the master devices: a core grab would keep the raw events from its own client. */
static int grab_masters(Display *display, int grab) {
    int count = 0, grabbed = 0, wanted = 0;
    XIDeviceInfo *devices = XIQueryDevice(display, XIAllMasterDevices, &count);
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = {0};
    XISetMask(bits, XI_RawMotion);
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    XIEventMask mask = {.deviceid = XIAllMasterDevices, .mask_len = sizeof bits, .mask = bits};
    for (int i = 0; i < count; i++) {
        if (devices[i].use != XIMasterPointer && devices[i].use != XIMasterKeyboard) continue;
        wanted++;
        if (!grab) XIUngrabDevice(display, devices[i].deviceid, CurrentTime);
        else if (XIGrabDevice(display, devices[i].deviceid, DefaultRootWindow(display), CurrentTime, None,
                              GrabModeAsync, GrabModeAsync, False, &mask) == GrabSuccess) grabbed++;
    }
    if (devices) XIFreeDeviceInfo(devices);
    XFlush(display);
    return grab && wanted > 0 && grabbed == wanted;
}

int gcm_x_grab(Display *display) {
    if (grab_masters(display, 1)) return 1;
    grab_masters(display, 0);
    return 0;
}

void gcm_x_release(Display *display) { grab_masters(display, 0); }

/* 1 with input filled, 0 when nothing is pending, -1 when the input devices changed. */
int gcm_x_next(Display *display, gcm_input *input) {
    while (XPending(display) > 0) {
        XEvent event;
        XNextEvent(display, &event);
        XGenericEventCookie *cookie = &event.xcookie;
        if (cookie->type != GenericEvent || cookie->extension != xi_opcode || !XGetEventData(display, cookie)) continue;
        int result = 0;
        memset(input, 0, sizeof *input);
        if (cookie->evtype == XI_HierarchyChanged) result = -1;
        else {
            XIRawEvent *raw = cookie->data;
            input->source = raw->sourceid;
            input->detail = raw->detail;
            switch (cookie->evtype) {
            case XI_RawMotion: {
                const double *value = raw->raw_values;
                for (int axis = 0; axis < raw->valuators.mask_len * 8 && axis < 2; axis++)
                    if (XIMaskIsSet(raw->valuators.mask, axis)) {
                        if (axis == 0) input->dx = *value; else input->dy = *value;
                        value++;
                    }
                Window root, child;
                int wx, wy;
                unsigned int mask;
                XQueryPointer(display, DefaultRootWindow(display), &root, &child, &input->x, &input->y, &wx, &wy, &mask);
                input->kind = 1;
                break;
            }
            case XI_RawKeyPress: input->kind = 2; break;
            case XI_RawKeyRelease: input->kind = 3; break;
            case XI_RawButtonPress: input->kind = 4; break;
            case XI_RawButtonRelease: input->kind = 5; break;
            }
            result = input->kind ? 1 : 0;
        }
        XFreeEventData(display, cookie);
        if (result != 0) return result;
    }
    return 0;
}

int gcm_x_monitors(Display *display, gcm_monitor *out, int capacity) {
    int count = 0;
    Window root = DefaultRootWindow(display);
    XRRMonitorInfo *monitors = XRRGetMonitors(display, root, True, &count);
    if (!monitors) return 0;
    XRRScreenResources *resources = XRRGetScreenResourcesCurrent(display, root);
    int written = 0;
    for (int i = 0; i < count && written < capacity; i++, written++) {
        gcm_monitor *m = &out[written];
        memset(m, 0, sizeof *m);
        m->x = monitors[i].x; m->y = monitors[i].y;
        m->width = monitors[i].width; m->height = monitors[i].height;
        m->primary = monitors[i].primary;
        char *name = XGetAtomName(display, monitors[i].name);
        snprintf(m->name, sizeof m->name, "%s", name ? name : "");
        if (name) XFree(name);
        if (resources && monitors[i].noutput > 0) {
            XRROutputInfo *output = XRRGetOutputInfo(display, resources, monitors[i].outputs[0]);
            if (output && output->crtc) {
                XRRCrtcInfo *crtc = XRRGetCrtcInfo(display, resources, output->crtc);
                if (crtc) {
                    Rotation r = crtc->rotation;
                    m->rotation = r & RR_Rotate_90 ? 90 : r & RR_Rotate_180 ? 180 : r & RR_Rotate_270 ? 270 : 0;
                    XRRFreeCrtcInfo(crtc);
                }
            }
            if (output) XRRFreeOutputInfo(output);
        }
    }
    if (resources) XRRFreeScreenResources(resources);
    XRRFreeMonitors(monitors);
    return written;
}

int gcm_x_move(Display *display, int x, int y) {
    int ok = XTestFakeMotionEvent(display, -1, x, y, CurrentTime);
    XFlush(display);
    return ok;
}

int gcm_x_button(Display *display, unsigned int button, int down) {
    int ok = XTestFakeButtonEvent(display, button, down ? True : False, CurrentTime);
    XFlush(display);
    return ok;
}

int gcm_x_key(Display *display, unsigned int key, int down) {
    int ok = XTestFakeKeyEvent(display, key, down ? True : False, CurrentTime);
    XFlush(display);
    return ok;
}
